/*
 * Carries the inputs for creating a license, with defaults for most of them, and the outcome of
 * that creation as either the license text or an error message.
 */
using System;
using System.Collections.Generic;

namespace Torridor.Business.Services.Licensing;

public class LicenseCreationRequest
{
    public int MaxEditors { get; set; } = 10;
    /// <summary>
    /// Evaluated when each request is constructed, so the default expiry is one year after
    /// creation, in UTC.
    /// </summary>
    public DateTime ExpiresAt { get; set; } = DateTime.UtcNow.AddYears(1);
    public string PlanName { get; set; } = "Standard";
    public bool IsTrial { get; set; }
    public string LicenseeName { get; set; } = "Customer";
    public Dictionary<string, string> CustomFeatures { get; set; }
    public string Passphrase { get; set; } = "<license-passphrase>";
    /// <summary>
    /// Marked required, so any object initializer that omits it fails to compile.
    /// </summary>
    public required string PrivateKey { get; set; }
    public bool EncodeAsBase64 { get; set; }
}

public class LicenseCreationResult
{
    public bool Success { get; set; }
    public Guid LicenseId { get; set; }
    public string LicenseXml { get; set; }
    public string LicenseBase64 { get; set; }
    public string ErrorMessage { get; set; }
}
