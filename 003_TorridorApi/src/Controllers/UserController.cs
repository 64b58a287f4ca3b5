/*
 * Endpoints for the signed-in user: own details, profile update, per-section preferences and
 * license. Details, update and preferences go through the injected IUserBo and IUserPreferencesBo.
 * The license action instead takes its services per request through [FromServices]. Preference
 * writes and resets both pass through the PreferenceWriteSizeLimit filter before the action runs.
 */
using Microsoft.AspNetCore.Mvc;

using Torridor.Business.BO;
using Torridor.Business.DTO.Users;
using Torridor.Business.DTO;
using Torridor.Api.Filters;
using Torridor.Api.Services.auth;
using Torridor.Business.Services.licensing;
using Torridor.Business.Services.Auth;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/user")]
    [TorridorAuth]
    public class UserController : Controller
    {
        public IUserBo BO { get; private set; }

        public IUserPreferencesBo PreferencesBO { get; private set; }

    public UserController(IUserBo bo, IUserPreferencesBo preferencesBo)
        {
            BO = bo;
            PreferencesBO = preferencesBo;
        }

        /// <summary>
        /// Base disposal runs first, then both business objects are dropped so the controller holds
        /// no references after the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            BO = null;
            PreferencesBO = null;
        }

        [HttpGet]
        [Route("details")]
        public async Task<UserDetailsDto> GetUserDetails()
        {
            return await BO.MyDetails();
        }

        [HttpPost]
        [Route("update")]
        public async Task<UserInfo> UpdateUser([FromBody] UserInfo details)
        {
            return await BO.Update(details);
        }
        [HttpGet]
        [Route("preferences")]
        public UserPreferencesDto GetPreferences()
        {
            return PreferencesBO.Preferences();
        }

        [HttpPost]
        [Route("preferences/{section}/update")]
        [PreferenceWriteSizeLimit]
        public async Task<PreferenceSectionDto> UpdatePreferences(string section, [FromBody] PreferenceSectionWriteDto template)
        {
            return await PreferencesBO.UpdateSection(section, template);
        }

        [HttpPost]
        [Route("preferences/{section}/reset")]
        [PreferenceWriteSizeLimit]
        public async Task<IActionResult> ResetPreferences(string section)
        {
            await PreferencesBO.ResetSection(section);
            return NoContent();
        }

        [HttpGet]
        [Route("license")]
        public async Task<TorridorLicense> GetUserLicense([FromServices] IUserLicenseService userLicenseService, [FromServices] IAuthService AuthService)
        {
            // Authorizes and resolves the caller in one synchronous step. Only the LicenseDetails
            // part of the validation result goes back to the client.
            User user = AuthService.AuthorizeActiveUser();

            LicenseResult licenseResult = await userLicenseService.ValidateUserLicenseAsync(user);

            return licenseResult.LicenseDetails;
        }
    }
}
