/*
 * Issues, checks and prepares signed licenses with Standard.Licensing. GenerateKeypair returns an
 * encrypted private key with its passphrase, plus a public key. CreateLicense signs with the
 * private key and passphrase, and ValidateLicense checks the signature with the public key after
 * NormalizeLicenseXml accepts either raw XML or Base64. CreateLicense and ValidateLicense turn any
 * exception into a failed result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Standard.Licensing;
using Standard.Licensing.Security.Cryptography;
using Standard.Licensing.Validation;

using Torridor.Common.Extensions;

namespace Torridor.Business.Services.Licensing;

public class LicenseCreationService : ILicenseCreationService
{
    public LicenseCreationResult CreateLicense(LicenseCreationRequest request)
    {
        try
        {
            var licenseType = request.IsTrial ? LicenseType.Trial : LicenseType.Standard;

            var attributes = new Dictionary<string, string>
            {
                ["MaxEditors"] = request.MaxEditors.ToString(),
                ["PlanName"]   = request.PlanName,
            };
            // Applied after the defaults, so a custom feature keyed MaxEditors or PlanName
            // replaces them; for example, a PlanName of "Pro" overrides request.PlanName.
            if (request.CustomFeatures != null)
                foreach (var kv in request.CustomFeatures)
                    attributes[kv.Key] = kv.Value;

            var id = Guid.NewGuid();
            var builder = License
                .New()
                .WithUniqueIdentifier(id)
                .As(licenseType)
                .ExpiresAt(request.ExpiresAt.ToUniversalTime())
                .WithMaximumUtilization(request.MaxEditors)
                .WithAdditionalAttributes(attributes)
                .LicensedTo(request.LicenseeName, request.LicenseeName.ToLower().Replace(" ","") + "@licensing.example");

            // Signing needs the passphrase that encrypted the private key; a mismatch throws and
            // is returned as a failure.
            string licenseXml = builder
                .CreateAndSignWithPrivateKey(request.PrivateKey, request.Passphrase)
                .ToString(); // XML string

            // This Base64 form is what NormalizeLicenseXml decodes when the input does not start
            // with '<'.
            string licenseBase64 = licenseXml.ToBase64(); // extension

            return new LicenseCreationResult
            {
                Success = true,
                LicenseId = id,
                LicenseXml = licenseXml,
                LicenseBase64 = licenseBase64
            };
        }
        catch (Exception ex)
        {
            return new LicenseCreationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public LicenseValidationResult ValidateLicense(string licenseXml, string publicKey)
    {
        try
        {
            var license = License.Load(this.NormalizeLicenseXml(licenseXml));

            // Expiry is compared in UTC, matching the ToUniversalTime conversion applied at
            // creation.
            bool isExpired = license.Expiration < DateTime.UtcNow;

            bool signatureValid = false;
            // With no public key the signature is never checked, so IsValid is false, but the
            // other fields are still filled.
            if (!string.IsNullOrEmpty(publicKey))
            {
                var failures = license.Validate()
                                      .Signature(publicKey)
                                      .AssertValidLicense()
                                      .ToList();

                signatureValid = failures.Count == 0;
            }

            int maxEditors;
            // A missing or non-numeric attribute leaves maxEditors at 0.
            _ = int.TryParse(license.AdditionalAttributes.Get("MaxEditors"), out maxEditors);

            return new LicenseValidationResult
            {
                IsValid         = signatureValid && !isExpired,
                IsExpired       = isExpired,
                IsSignatureValid= signatureValid,
                LicenseCode     = license.Id.ToString(),
                PlanName        = license.AdditionalAttributes.Get("PlanName") ?? "Licensed",
                MaxEditors      = maxEditors > 0 ? maxEditors : 0,
                IsTrial         = license.Type == LicenseType.Trial,
                ExpiresAtUtc    = license.Expiration,
                LicenseeName    = license.Customer?.Name
            };
        }
        catch (Exception ex)
        {
            return new LicenseValidationResult
            {
                IsValid = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public KeypairResult GenerateKeypair(string? passphrase)
    {
        // Only null falls back to the fixed passphrase; an empty string is used as given. The
        // passphrase is returned so the caller can pass it to CreateLicense.
        string pass = passphrase ?? "TorridorLicenseDefault";
        var generator = KeyGenerator.Create();
        var keyPair = generator.GenerateKeyPair();

        string privateEncrypted = keyPair.ToEncryptedPrivateKeyString(pass);
        string publicPlain      = keyPair.ToPublicKeyString();

        return new KeypairResult
        {
            PrivateKey = privateEncrypted,
            PublicKey  = publicPlain,
            Passphrase = pass
        };
    }

    public string NormalizeLicenseXml(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.StartsWith('<'))
            return trimmed; // already XML

        // assume Base64 → decode
        var bytes = Convert.FromBase64String(trimmed);
        return Encoding.UTF8.GetString(bytes);
    }

}
