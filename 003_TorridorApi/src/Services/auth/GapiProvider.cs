using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Torridor.Common.Extensions;
using System.DirectoryServices.Protocols;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Torridor.Api.Services.auth;
namespace Torridor.Api.Services.auth;

/// <summary>
/// Verifies Google OAuth ID tokens via Google's tokeninfo endpoint. Both the
/// client ID and the endpoint are constants.
/// </summary>
public class GapiProvider
{
    public const string gapiClientId = "GOOGLE_CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com";
    public const string gapiUrl = "https://oauth2.googleapis.com/tokeninfo?id_token=";

    /// <summary>
    /// GetStringAsync throws HttpRequestException when Google rejects the token with a non-success
    /// status. The email is returned only when the token's azp matches the configured client id;
    /// any other audience gives null.
    /// </summary>
    public static async Task<string?> AuthenticateGapiToken(string gapiToken)
    {
        var http = new HttpClient();
        var json = await http.GetStringAsync(gapiUrl + gapiToken);
        var loginInfo = json.DeserializeToObject<GoogleLoginInfo>();
        return loginInfo.azp == gapiClientId ? loginInfo.email : null;
    }
}

/// <summary>
/// Configuration for the LDAPS-backed enterprise provider. Bind to the
/// <see cref="ActiveDirectory"/> section in appsettings.
/// </summary>
public class ActiveDirectoryOptions
{
    public const string ActiveDirectory = "ActiveDirectory";

    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// Port 636 is the standard LDAPS port, which pairs with UseSsl defaulting to true.
    /// </summary>
    public int Port { get; set; } = 636;
    public bool UseSsl { get; set; } = true;
    public bool SkipCertificateValidation { get; set; } = false;
    /// <summary>
    /// Used as the UPN suffix when a sign-in name has none.
    /// </summary>
    public string DefaultUpnSuffix { get; set; } = string.Empty;
}

/// <summary>
/// Configuration for the Azure AD / Entra ID provider.
/// </summary>
public class MsftProviderOptions
{
    public const string AzureAd = "AzureAd";
    public string Instance { get; set; } = "https://login.microsoftonline.com/";
    /// <summary>
    /// The "common" tenant accepts accounts from any Entra ID tenant as well as personal Microsoft
    /// accounts.
    /// </summary>
    public string TenantId { get; set; } = "common";
    public string ClientId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
}
