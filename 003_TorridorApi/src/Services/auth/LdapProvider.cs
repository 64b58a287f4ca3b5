/*
 * Authenticates a user against an LDAP directory by binding with their UPN and password, then
 * searching the domain derived from the UPN for their own entry to read its GUID, mail and display
 * name. Authenticate turns failures into an LdapAuthResult with an error type and message. For
 * bind result code 49, the error type comes from the directory's sub-code; other failures are
 * classified by LDAP code or message text. When configured, construction also disables TLS
 * certificate checks in the native OpenLDAP library once per process, through a static flag and
 * lock shared by all instances.
 */
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Torridor.Api.Services.auth;

/// <summary>
/// Success stays false on every failure path. On success Email is always set, falling back to the
/// UPN, while ObjectGuid and DisplayName can be null when the self-search finds nothing.
/// </summary>
public class LdapAuthResult
{
    public bool Success { get; set; }
    public string ObjectGuid { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
    public string ErrorMessage { get; set; }
    public LdapAuthError ErrorType { get; set; }
}

public class LdapProvider
{
    private readonly ActiveDirectoryOptions _options;
    private readonly ILogger<LdapProvider> _logger;
    /// <summary>
    /// The lock and flag are static, so the native option is applied once per process rather than
    /// once per instance. The flag is read outside the lock as a fast path and checked again inside
    /// it.
    /// </summary>
    private static readonly object _certSkipLock = new();
    private static bool _certSkipInitialized;

    /// <summary>
    /// Binds to the native ldap_set_option with an int passed by reference. The calls below pass a
    /// null handle, which in OpenLDAP changes the library-wide default for connections created
    /// afterwards.
    /// </summary>
    [DllImport("libldap", EntryPoint = "ldap_set_option")]
    private static extern int ldap_set_option_int(IntPtr ld, int option, ref int invalue);

    private const int LDAP_OPT_X_TLS_REQUIRE_CERT = 0x6006;
    private const int LDAP_OPT_X_TLS_NEVER = 0;
    private const int LDAP_OPT_X_TLS_NEWCTX = 0x600F;

    public LdapProvider(ActiveDirectoryOptions options, ILogger<LdapProvider> logger)
    {
        _options = options;
        _logger = logger;
        // Runs in the constructor, so the global TLS setting is in place before this instance
        // opens a connection. Because the setting is process-wide, it also affects instances
        // configured without the skip.
        EnsureCertSkipConfigured();
    }

    private void EnsureCertSkipConfigured()
    {
        if (!_options.SkipCertificateValidation || _certSkipInitialized)
            return;

        lock (_certSkipLock)
        {
            if (_certSkipInitialized)
                return;

            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                int never = LDAP_OPT_X_TLS_NEVER;
                ldap_set_option_int(IntPtr.Zero, LDAP_OPT_X_TLS_REQUIRE_CERT, ref never);

                int newCtx = 0;
                // Asks libldap for a new TLS context, so later connections pick up the changed
                // certificate setting.
                ldap_set_option_int(IntPtr.Zero, LDAP_OPT_X_TLS_NEWCTX, ref newCtx);

                _logger.LogWarning("LDAP certificate validation is disabled via native OpenLDAP option. This should only be used in development.");
            }

            // Set on every platform, so on Windows nothing native happens, yet the check is not
            // repeated.
            _certSkipInitialized = true;
        }
    }

    public LdapAuthResult Authenticate(string server, int port, bool useSsl, string upn, string password)
    {
        if (string.IsNullOrEmpty(server))
        {
            return new LdapAuthResult
            {
                ErrorType = LdapAuthError.ConfigurationError,
                ErrorMessage = "LDAP server is not configured."
            };
        }

        // Rejected before any network call, because an LDAP simple bind with an empty password is
        // an unauthenticated bind that servers may report as successful.
        if (string.IsNullOrEmpty(upn) || string.IsNullOrEmpty(password))
        {
            return new LdapAuthResult
            {
                ErrorType = LdapAuthError.InvalidCredentials,
                ErrorMessage = "Email and password are required."
            };
        }

        try
        {
            var identifier = new LdapDirectoryIdentifier(server, port);
            using var connection = new LdapConnection(identifier)
            {
                AuthType = AuthType.Basic
            };

            // These settings apply to this connection only. With chasing disabled, referrals are
            // not followed to other servers.
            connection.SessionOptions.SecureSocketLayer = useSsl;
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

            // The bind is the actual credential check. A rejected password throws an LdapException
            // that is handled below, and the search that follows only gathers profile attributes.
            connection.Bind(new NetworkCredential(upn, password));

            var baseDn = BuildBaseDn(upn);
            var searchFilter = $"(userPrincipalName={EscapeLdapFilter(upn)})";
            var searchRequest = new SearchRequest(baseDn, searchFilter, SearchScope.Subtree,
                "objectGUID", "mail", "displayName", "sAMAccountName");

            var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

            // A successful bind with no matching entry still counts as success, with the UPN as
            // the email and no GUID or display name.
            if (searchResponse.Entries.Count == 0)
            {
                _logger.LogWarning("LDAP bind succeeded for {Upn} but self-search returned no results", upn);
                return new LdapAuthResult
                {
                    Success = true,
                    Email = upn
                };
            }

            var entry = searchResponse.Entries[0];
            var guidAttr = entry.Attributes["objectGUID"];
            // The indexer gives a string whenever the 16 bytes happen to be valid UTF-8.
            var guidBytes = guidAttr?.GetValues(typeof(byte[]))[0] as byte[];
            // A missing objectGUID yields the string of Guid.Empty rather than null. new
            // Guid(byte[]) reads the bytes in the order Active Directory stores objectGUID, so the
            // text matches the directory's own GUID form.
            var objectGuid = guidBytes != null ? new Guid(guidBytes) : Guid.Empty;
            var mail = entry.Attributes["mail"]?[0]?.ToString();
            var displayName = entry.Attributes["displayName"]?[0]?.ToString();

            _logger.LogInformation("AD authentication succeeded for {Upn}", upn);
            return new LdapAuthResult
            {
                Success = true,
                ObjectGuid = objectGuid.ToString(),
                Email = mail ?? upn,
                DisplayName = displayName
            };
        }
        catch (LdapException lex)
        {
            return HandleLdapException(lex, upn);
        }
        catch (Exception ex) when (ex.InnerException is LdapException innerLdap)
        {
            // This filter comes before the DirectoryOperationException catch. Any exception
            // wrapping an LdapException, including a DirectoryOperationException, is therefore
            // classified by its LDAP code.
            return HandleLdapException(innerLdap, upn);
        }
        catch (DirectoryOperationException diroex)
        {
            _logger.LogWarning(diroex, "AD directory operation error for {Upn}", upn);
            if (diroex.Message.Contains("Strong authentication", StringComparison.OrdinalIgnoreCase))
            {
                return new LdapAuthResult
                {
                    ErrorType = LdapAuthError.ConfigurationError,
                    ErrorMessage = "The directory server requires a secure (SSL/TLS) connection. Enable SSL in the SSO configuration."
                };
            }
            return new LdapAuthResult
            {
                ErrorType = LdapAuthError.ServerUnavailable,
                ErrorMessage = "Directory operation failed."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during AD authentication for {Upn}", upn);
            // Non-LDAP errors are classified by message text alone. Mentions of TLS, SSL,
            // certificate or strong authentication become a certificate error, and anything else
            // is reported as an unavailable service.
            if (ex.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("Strong authentication", StringComparison.OrdinalIgnoreCase))
            {
                return new LdapAuthResult
                {
                    ErrorType = LdapAuthError.CertificateError,
                    ErrorMessage = "Could not establish a secure connection to the directory server. Verify that the CA certificate is mounted and trusted, or enable SSL in the SSO configuration."
                };
            }
            return new LdapAuthResult
            {
                ErrorType = LdapAuthError.ServerUnavailable,
                ErrorMessage = "Directory service unavailable."
            };
        }
    }

    private LdapAuthResult HandleLdapException(LdapException ex, string upn)
    {
        // Result code 49 is LDAP invalidCredentials, and the sub-code in the server's message
        // tells the reasons apart. For example, a message containing "data 775" yields "775" and
        // AccountLocked, while a missing or unlisted sub-code gives the generic invalid email or
        // password message.
        if (ex.ErrorCode == 49)
        {
            var subCode = ParseAdSubErrorCode(ex.ServerErrorMessage);

            var (errorType, message) = subCode switch
            {
                "775" => (LdapAuthError.AccountLocked, "Account is locked."),
                "533" => (LdapAuthError.AccountDisabled, "Account is disabled."),
                "532" => (LdapAuthError.PasswordExpired, "Password has expired."),
                "530" => (LdapAuthError.InvalidCredentials, "Logon not permitted at this time."),
                _ => (LdapAuthError.InvalidCredentials, "Invalid email or password.")
            };

            _logger.LogInformation("AD authentication failed for {Upn}: {ErrorType} (sub-code: {SubCode})", upn, errorType, subCode ?? "none");
            return new LdapAuthResult
            {
                ErrorType = errorType,
                ErrorMessage = message
            };
        }

        if (ex.ErrorCode == 81)
        {
            _logger.LogWarning(ex, "AD server unavailable for {Upn}", upn);
            return new LdapAuthResult
            {
                ErrorType = LdapAuthError.ServerUnavailable,
                ErrorMessage = "Directory service unavailable."
            };
        }

        // Codes other than 49 and 81 also end as ServerUnavailable and differ only in what is
        // logged.
        _logger.LogWarning(ex, "AD authentication error for {Upn}: LDAP error {ErrorCode}", upn, ex.ErrorCode);
        return new LdapAuthResult
        {
            ErrorType = LdapAuthError.ServerUnavailable,
            ErrorMessage = "Directory service unavailable."
        };
    }

    private static string ParseAdSubErrorCode(string serverErrorMessage)
    {
        if (string.IsNullOrEmpty(serverErrorMessage))
            return null;

        // Captures the hex digits that follow "data" and whitespace, then lowercases them, so
        // "data 52E" gives "52e". No match or empty input gives null.
        var match = Regex.Match(serverErrorMessage, "data\\s+([0-9a-fA-F]+)");
        // The sub-codes are hexadecimal, as the switch above lists them.
        if (match.Success)
            return match.Groups[1].Value.ToLowerInvariant();

        return null;
    }

    private static string BuildBaseDn(string upn)
    {
        var domain = upn.Contains('@') ? upn.Split('@').Last() : upn;
        var parts = domain.Split('.');
        return string.Join(",", parts.Select(p => $"DC={p}"));
    }

    private static string EscapeLdapFilter(string value)
    {
        // Backslash is escaped first so the backslashes added by later replacements are not
        // escaped again. For example, "a*(b)" becomes "a\2a\28b\29".
        return value
            .Replace(@"\", @"\5c")
            .Replace("*", @"\2a")
            .Replace("(", @"\28")
            .Replace(")", @"\29")
            .Replace("\0", @"\00");
    }
}
