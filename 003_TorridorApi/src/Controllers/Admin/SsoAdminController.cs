/*
 * Sysadmin-only management of SSO configurations: list, view, create, update and delete them, test
 * a connection, and read the sign-in callback URL. Each action first awaits AuthorizeSysAdmin,
 * then calls ISsoConfigurationService and maps between the stored SsoConfiguration entity and the
 * wire types with the static mappers at the bottom. Email domains travel as a collection in the
 * DTOs but are stored as one string, converted by SsoConfigurationService.SerializeEmailDomains
 * and ParseEmailDomains. The list returns the slimmer SsoConfigurationInfo, while details, add and
 * update return the full SsoConfigurationDto.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.Services.Auth;
using Torridor.Business.DTO.Sso;
using Torridor.Business.DomainEntities.Sso;

namespace Torridor.Api.Controllers.Admin
{
    /// <summary>
    /// Every action checks the sysadmin role itself; TorridorAuth on the class only requires an
    /// authenticated caller.
    /// </summary>
    [Produces("application/json")]
    [Route("api/admin/sso")]
    [TorridorAuth]
    public class SsoAdminController : Controller
    {
        private readonly IAuthService _authService;
        private readonly ISsoConfigurationService _ssoService;
        /// <summary>
        /// Supplies only the redirect URI reported by GetCallbackUrls; no other action reads it.
        /// </summary>
        private readonly MsftProviderOptions _defaultMsftOptions;

        public SsoAdminController(
            IAuthService authService, 
            ISsoConfigurationService ssoService,
            MsftProviderOptions defaultMsftOptions)
        {
            _authService = authService;
            _ssoService = ssoService;
            _defaultMsftOptions = defaultMsftOptions;
        }

        [HttpGet]
        public async Task<IEnumerable<SsoConfigurationInfo>> Get()
        {
            await _authService.AuthorizeSysAdmin();
            var configs = await _ssoService.GetAllConfigurations();
            // Select is lazy, so MapToInfo runs for each configuration only when the result is
            // enumerated during response serialization.
            return configs.Select(MapToInfo);
        }

        [HttpGet("details/{id:guid}")]
        public async Task<ActionResult<SsoConfigurationDto>> Details(Guid id)
        {
            await _authService.AuthorizeSysAdmin();
            var config = await _ssoService.GetById(id);
            // A null lookup result becomes a 404 rather than a null body.
            if (config == null)
            {
                return NotFound();
            }
            return Ok(MapToDto(config));
        }

        [HttpPost("add")]
        public async Task<ActionResult<SsoConfigurationDto>> Add([FromBody] SsoConfigurationDto dto)
        {
            await _authService.AuthorizeSysAdmin();
            // MapToEntity copies no Id and no dates, so any Id or dates in the posted DTO are
            // ignored here.
            var entity = MapToEntity(dto);
            var created = await _ssoService.CreateConfiguration(entity);
            return Ok(MapToDto(created));
        }

        [HttpPost("update")]
        public async Task<ActionResult<SsoConfigurationDto>> Update([FromBody] SsoConfigurationDto dto)
        {
            await _authService.AuthorizeSysAdmin();
            // The Id is required because MapToEntity drops it; without this check the entity would
            // reach the service with its Id left at the default.
            if (!dto.Id.HasValue)
            {
                return BadRequest("Configuration ID is required for update");
            }

            var entity = MapToEntity(dto);
            entity.Id = dto.Id.Value;
            var updated = await _ssoService.UpdateConfiguration(entity);
            return Ok(MapToDto(updated));
        }

        [HttpPost("delete/{id:guid}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            await _authService.AuthorizeSysAdmin();
            await _ssoService.DeleteConfiguration(id);
            return Ok();
        }

        [HttpPost("test")]
        public async Task<ActionResult<SsoTestConnectionResponse>> TestConnection([FromBody] SsoTestConnectionRequest request)
        {
            await _authService.AuthorizeSysAdmin();
            // Tests the settings sent in the request body rather than a stored configuration, so
            // unsaved values can be tried. Only Success and Message are copied from the result.
            var result = await _ssoService.TestConnection(
                request.SsoType,
                request.CloudType,
                request.TenantId,
                request.LdapServer,
                request.LdapPort,
                request.LdapUseSsl);

            return Ok(new SsoTestConnectionResponse
            {
                Success = result.Success,
                Message = result.Message
            });
        }

        [HttpGet("callback-urls")]
        public IActionResult GetCallbackUrls()
        {
            // Wait blocks the request thread until the check finishes. If the check throws, the
            // exception arrives wrapped in an AggregateException.
            _authService.AuthorizeSysAdmin().Wait();
            return Ok(new { SignInCallback = _defaultMsftOptions.RedirectUri });
        }

        /// <summary>
        /// List projection: it leaves out TenantId, ClientId, Notes, ContactEmail, LdapPort,
        /// LdapUseSsl and UpnSuffix, and keeps only LdapServer of the LDAP settings.
        /// </summary>
        private static SsoConfigurationInfo MapToInfo(SsoConfiguration entity)
        {
            return new SsoConfigurationInfo
            {
                Id = entity.Id,
                OrganizationName = entity.OrganizationName,
                SsoType = entity.SsoType,
                CloudType = entity.CloudType,
                EmailDomains = SsoConfigurationService.ParseEmailDomains(entity.EmailDomains),
                Enabled = entity.Enabled,
                DateCreated = entity.DateCreated,
                DateModified = entity.DateModified,
                LdapServer = entity.LdapServer
            };
        }

        /// <summary>
        /// Full projection used by details, add and update, including the stored dates and all LDAP
        /// settings.
        /// </summary>
        private static SsoConfigurationDto MapToDto(SsoConfiguration entity)
        {
            return new SsoConfigurationDto
            {
                Id = entity.Id,
                OrganizationName = entity.OrganizationName,
                SsoType = entity.SsoType,
                CloudType = entity.CloudType,
                TenantId = entity.TenantId,
                ClientId = entity.ClientId,
                EmailDomains = SsoConfigurationService.ParseEmailDomains(entity.EmailDomains),
                Enabled = entity.Enabled,
                Notes = entity.Notes,
                ContactEmail = entity.ContactEmail,
                DateCreated = entity.DateCreated,
                DateModified = entity.DateModified,
                LdapServer = entity.LdapServer,
                LdapPort = entity.LdapPort,
                LdapUseSsl = entity.LdapUseSsl,
                UpnSuffix = entity.UpnSuffix
            };
        }

        /// <summary>
        /// Builds an entity from client input without Id, DateCreated or DateModified, so a caller
        /// must set the Id itself when it matters, as Update does.
        /// </summary>
        private static SsoConfiguration MapToEntity(SsoConfigurationDto dto)
        {
            return new SsoConfiguration
            {
                OrganizationName = dto.OrganizationName,
                SsoType = dto.SsoType,
                CloudType = dto.CloudType,
                TenantId = dto.TenantId,
                ClientId = dto.ClientId,
                EmailDomains = SsoConfigurationService.SerializeEmailDomains(dto.EmailDomains),
                Enabled = dto.Enabled,
                Notes = dto.Notes,
                ContactEmail = dto.ContactEmail,
                LdapServer = dto.LdapServer,
                LdapPort = dto.LdapPort,
                LdapUseSsl = dto.LdapUseSsl,
                UpnSuffix = dto.UpnSuffix
            };
        }
    }
}
