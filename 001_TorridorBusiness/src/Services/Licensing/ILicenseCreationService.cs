namespace Torridor.Business.Services.Licensing
{
    /// <summary>
    /// Creates and validates signed XML licences and generates their keypairs.
    /// </summary>
    public interface ILicenseCreationService
    {
        /// <summary>
        /// ValidateLicense checks a licence against the given public key; NormalizeLicenseXml
        /// prepares raw input for that check.
        /// </summary>
        LicenseCreationResult CreateLicense(LicenseCreationRequest request);
        LicenseValidationResult ValidateLicense(string licenseXml, string publicKey);
        KeypairResult GenerateKeypair(string passphrase);
        string NormalizeLicenseXml(string input);
    }
}
