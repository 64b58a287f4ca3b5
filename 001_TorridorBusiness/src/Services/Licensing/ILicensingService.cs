/*
 * Checks and validates licence strings, reads or sets a customer's licence as TorridorLicense
 * details, and reports whether a system licence is present.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Services.licensing
{
    public interface ILicensingService
    {
        Task<TorridorLicense> CheckLicenseAsync(string licenseToken);
        Task<string> ValidateLicenseAsync(string licenseKey); // Returns decoded license details
        Task<TorridorLicense> GetCustomerLicenseDetailsAsync(Guid customerId);
        Task<TorridorLicense> SetCustomerLicenseAsync(Guid customerId, string license);
        bool hasSystemLicense { get; }
    }
}
