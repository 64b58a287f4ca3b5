/*
 * Supplies clients with settings read from IConfiguration. Sign-in client ids and redirect URIs
 * for two identity providers are open to anonymous callers, while map service keys go only to
 * signed-in callers. Each value is read by its section:key path, and any missing entry becomes an
 * empty string, so responses always carry every property as a string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers
{
    /// <summary>
    /// This controller has no class-level TorridorAuth, so every action must declare its own access.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ConfigController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public ConfigController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [HttpGet("auth")]
        [AllowAnonymous]
        public IActionResult GetAuthConfig()
        {
            // A key such as AzureAd:ClientId reads ClientId inside an AzureAd section, taken from
            // whichever configuration providers are registered, for example appsettings.json.
            return Ok(new AuthConfigResponse
            {
                MsftDefaultClientId = _configuration["AzureAd:ClientId"] ?? string.Empty,
                MsftRedirectUri = _configuration["AzureAd:RedirectUri"] ?? string.Empty,
                GoogleClientId = _configuration["Google:ClientId"] ?? string.Empty,
                GoogleRedirectUri = _configuration["Google:RedirectUri"] ?? string.Empty
            });
        }

        [HttpGet("mapkeys")]
        [TorridorAuth]
        public IActionResult GetMapKeys()
        {
            return Ok(new MapKeysResponse
            {
                AzureMaps = _configuration["MapKeys:AzureMaps"] ?? string.Empty,
                GoogleMaps = _configuration["MapKeys:GoogleMaps"] ?? string.Empty
            });
        }
    }

    /// <summary>
    /// Both response types default each property to an empty string, so a new instance never
    /// serializes nulls.
    /// </summary>
    public class AuthConfigResponse
    {
        public string MsftDefaultClientId { get; set; } = string.Empty;
        public string MsftRedirectUri { get; set; } = string.Empty;
        public string GoogleClientId { get; set; } = string.Empty;
        public string GoogleRedirectUri { get; set; } = string.Empty;
    }

    public class MapKeysResponse
    {
        public string AzureMaps { get; set; } = string.Empty;
        public string GoogleMaps { get; set; } = string.Empty;
    }
}
