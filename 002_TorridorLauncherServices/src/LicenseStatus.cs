using Standard.Licensing;
using Standard.Licensing.Validation;

namespace Torridor.Launcher.Services;

/// <summary>
/// Outcome of a system license validation
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Expired is separate from SignatureInvalid so a genuine but lapsed license can be reported
    /// differently.
    /// </summary>
    Valid,
    Expired,
    SignatureInvalid,
    ParseError
}
