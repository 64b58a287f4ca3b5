/*
 * Carries ValidateLicense's outcome. IsValid is true only when the signature checked out and the
 * license has not expired; a load failure sets only IsValid and ErrorMessage.
 */
using System;

namespace Torridor.Business.Services.Licensing;

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public bool IsSignatureValid { get; set; }
    public string LicenseCode { get; set; }
    public string PlanName { get; set; }
    public int MaxEditors { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string LicenseeName { get; set; }
    public string ErrorMessage { get; set; }
}
