/*
 * Sysadmin-only license endpoints: read or set a customer's license, check a license string, and
 * report whether a system license exists. Each action awaits AuthorizeSysAdmin before touching
 * ILicensingService and returns the service's result as it is.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Torridor.Business.Services.licensing;
using Torridor.Api.Services.auth;
using Torridor.Business.Services.Auth;
namespace Torridor.Api.Controllers.admin.Torridor.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/admin/licensing")]
    [TorridorAuth]
    public class AdminLicensingController: ControllerBase
    {

       /// <summary>
       /// Used only for the sysadmin check that opens each action.
       /// </summary>
       private IAuthService AuthService;
        private ILicensingService licenseService;

        public AdminLicensingController(IAuthService authService, ILicensingService licenseService)
        {
            AuthService = authService;
            this.licenseService = licenseService;
        }

        [HttpGet]
        [Route("customer/{id:guid}")]
        public async Task<TorridorLicense> CustomerLicense(Guid id)
        {
            await AuthService.AuthorizeSysAdmin();

            var license = await licenseService.GetCustomerLicenseDetailsAsync(id);

            return license;
        }

        [HttpPost]
        [Route("customer/{id:guid}")]
        public async Task<TorridorLicense> SetCustomerLicense(Guid id, [FromBody] string licenseString)
        {
            await AuthService.AuthorizeSysAdmin();

            var license = await licenseService.SetCustomerLicenseAsync(id, licenseString);

            return license;
        }

        [HttpPost]
        [Route("check")]
        public async Task<TorridorLicense> CheckLicense([FromBody] string licenseString)
        {
            await AuthService.AuthorizeSysAdmin();

            var license = await licenseService.CheckLicenseAsync(licenseString);

            return license;
        }

        [HttpGet]
        [Route("hasSystemLicense")]
        public async Task<bool> HasSystemLicense ()
        {
            await AuthService.AuthorizeSysAdmin();

            // The flag is read synchronously; Task.FromResult only wraps it, so the await finishes
            // at once.
            var result = await Task.FromResult(licenseService.hasSystemLicense);

            return result;
        }
    }
}
