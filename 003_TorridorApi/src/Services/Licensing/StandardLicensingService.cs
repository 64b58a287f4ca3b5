/*
 * Manages customer licenses through a license creation service that normalizes license XML and
 * validates it against a configured public key. Every path sends raw XML through
 * ParseAndValidateLicense, which logs failures and exceptions and returns null instead of
 * throwing. Customer license text is stored normalized on the Customer row, and each read parses
 * it again and adds the active user and editor ids. A system license, read from a file or from
 * configuration, blocks changes to the default customer's license.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.licensing;
using Torridor.Business.Services.Licensing;
using Torridor.DataEf;
using Microsoft.EntityFrameworkCore;

namespace Torridor.Api.Services.Licensing;

public class StandardLicensingService : ILicensingService
{
    private ITorridorRepository repository;
    private TorridorDbContext dbContext;
    private IConfiguration configuration;
    private ILogger<StandardLicensingService> logger;
    private Torridor.Business.Services.Licensing.ILicenseCreationService licenseCreationService;
    private readonly string _publicKey;
    private readonly string _licenseFilePath;

    public StandardLicensingService(
        ITorridorRepository _repo, 
        TorridorDbContext _db, 
        IConfiguration _appConfig, 
        ILogger<StandardLicensingService> _logger,
        Torridor.Business.Services.Licensing.ILicenseCreationService _licenseCreationService)
    {
        repository = _repo;
        dbContext = _db;
        configuration = _appConfig;
        logger = _logger;
        licenseCreationService = _licenseCreationService;
        // Configuration wins over the environment variable when both are set.
        _publicKey = configuration["Licensing:PublicKey"] ?? Environment.GetEnvironmentVariable("TORRIDOR_LICENSE_PUBLIC_KEY") ?? "";
        // There is no fallback here: when the setting is absent, LoadSystemLicenseString skips the
        // file step.
        _licenseFilePath = configuration["Licensing:LicenseFilePath"]; 
    }

    /// <summary>
    /// Reads the file or settings on every access, so a license file added while the service runs
    /// is picked up; any non-empty text counts, even text that would fail validation.
    /// </summary>
    public bool hasSystemLicense
    {
        get
        {
            var systemString = LoadSystemLicenseString();
            return !string.IsNullOrEmpty(systemString);
        }
    }

    /// <summary>
    /// Returns null for blank or unparseable input rather than throwing, and a returned license may
    /// still have IsValid false.
    /// </summary>
    public Task<TorridorLicense> CheckLicenseAsync(string licenseXml)
    {
        var license = ParseAndValidateLicense(licenseXml);
        return Task.FromResult(license);
    }

    /// <summary>
    /// Returns the normalized XML only when it parses and IsValid is true, so callers can store
    /// exactly the text that was validated.
    /// </summary>
    public Task<string> ValidateLicenseAsync(string licenseXml)
    {
        if (string.IsNullOrWhiteSpace(licenseXml))
        {
            return Task.FromResult<string>(null);
        }

        var normalized = licenseCreationService.NormalizeLicenseXml(licenseXml);

        var license = ParseAndValidateLicense(normalized);
        return Task.FromResult(license != null && license.IsValid ? normalized : null);
    }

    public Task<TorridorLicense> GetCustomerLicenseDetailsAsync(Guid customerId)
    {
        // Projects only LicenseData instead of loading the whole customer; an unknown customer and
        // a customer without a license both give null.
        var customer = repository.Get<Customer>().Where(c => c.Id == customerId).Select(c => new { c.LicenseData }).FirstOrDefault();
        if (customer == null || string.IsNullOrEmpty(customer.LicenseData))
        {
            return Task.FromResult<TorridorLicense>(null);
        }

        var license = ParseAndValidateLicense(customer.LicenseData);
        if (license == null) return Task.FromResult<TorridorLicense>(null);

        var activeUsers = repository.Get<Torridor.Business.DomainEntities.Users.User>()
            .Where(u => u.CustomerId == customerId && u.Status == Torridor.Business.DomainEntities.UserState.Active)
            .Select(u => new { u.Id, u.SystemRole })
            .ToList();

        // HasFlag means a role that combines ProjectWriter with other flags still counts as an
        // editor.
        license.CurrentEditors = activeUsers.Where(u => u.SystemRole.HasFlag(SystemRole.ProjectWriter)).Select(u => u.Id).ToList();
        // Every active user with any system role counts as a user, so editors appear in both
        // lists; only users with the ProjectWriter flag count against the editor limit.
        license.CurrentUsers = activeUsers.Where(u => u.SystemRole > 0).Select(u => u.Id).ToList();

        return Task.FromResult(license);
    }

    public async Task<TorridorLicense> SetCustomerLicenseAsync(Guid customerId, string licenseXml)
    {
        // First throws for an unknown customer id, unlike the lookup in
        // GetCustomerLicenseDetailsAsync, which returns null.
        var customer = repository.Get<Customer>().Where(c => c.Id == customerId).First();

        // This check runs before the empty-input branch, so the default customer can't clear its
        // license either while a system license exists.
        if (hasSystemLicense && customer.IsDefault)
        {
            throw new TorridorValidationException("This license is managed by system configuration. Update TORRIDOR_SYSTEM_LICENSE and restart.");
        }

        // Empty input removes the license and still records the time of the change.
        if (string.IsNullOrEmpty(licenseXml))
        {
            customer.LicenseData = null;
            customer.LicenseLastChecked = DateTime.UtcNow;
            await dbContext.SaveChangesAsync();
            return null;
        }

        string normalized;
        Torridor.Business.Services.licensing.TorridorLicense license;

        try
        {
            normalized = licenseCreationService.NormalizeLicenseXml(licenseXml);
            license = ParseAndValidateLicense(normalized);
        }
        catch
        {
            // Normalization failures get the same message as an invalid license, so callers can't
            // tell the two apart.
            throw new TorridorValidationException("The provided license is not valid.");
        }

        if (license == null || !license.IsValid)
        {
            throw new TorridorValidationException("The provided license is not valid.");
        }

        customer.LicenseData = normalized;
        customer.LicenseLastChecked = DateTime.UtcNow;
        await dbContext.SaveChangesAsync();

        // Reads the customer again so the result carries the user and editor lists, which
        // ParseAndValidateLicense leaves empty.
        return await GetCustomerLicenseDetailsAsync(customerId);
    }

    public string NormalizeLicenseInput(string input)
    {
        return licenseCreationService.NormalizeLicenseXml(input);
    }

    private TorridorLicense ParseAndValidateLicense(string licenseXml)
    {
        if (string.IsNullOrWhiteSpace(licenseXml))
        {
            return null;
        }

        try
        {
            // Normalizes again even when the caller already did, so stored text and raw input are
            // handled the same way.
            var normalized = licenseCreationService.NormalizeLicenseXml(licenseXml);
            var result = licenseCreationService.ValidateLicense(normalized, _publicKey);

            // Only a non-empty ErrorMessage leads to null; a result without one is returned even
            // when IsValid is false.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                logger.LogWarning("Failed to parse or validate license: {Error}", result.ErrorMessage);
                return null;
            }

            // A missing plan name becomes "Licensed" and a missing code becomes an empty string.
            return new TorridorLicense
            {
                IsValid = result.IsValid,
                IsTrial = result.IsTrial,
                ExpiresAtUtc = result.ExpiresAtUtc,
                PlanName = result.PlanName ?? "Licensed",
                MaxEditors = result.MaxEditors,
                LicenseCode = result.LicenseCode ?? "",
                CurrentEditors = new List<Guid>(),
                CurrentUsers = new List<Guid>()
            };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to parse or validate license.");
            return null;
        }
    }

    public string LoadSystemLicenseString()
    {
        // 1. Try file
        if (!string.IsNullOrEmpty(_licenseFilePath) && System.IO.File.Exists(_licenseFilePath))
        {
            return System.IO.File.ReadAllText(_licenseFilePath);
        }

        // 2. Try string (config or env)
        return configuration["Licensing:SystemLicenseString"] ?? Environment.GetEnvironmentVariable("TORRIDOR_SYSTEM_LICENSE");
    }
}
