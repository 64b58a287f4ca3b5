/*
 * Exposes HTTP endpoints that sign users in or file account requests through Google tokens,
 * Microsoft tokens, Windows Negotiate, a bare name, or an LDAP directory bind. Each login endpoint
 * first turns its credential into an external id. It passes that id to AccountBo.AuthenticateLogin
 * with the matching login type, and on a non-null user mints a JWT through AuthManager, returning
 * the name, the serialized token, the roles and the exp claim. Each register endpoint stores the
 * verified external id in idToken and stamps the login type, and only adds the request once
 * ValidateUserRequest accepts it. The Microsoft and directory paths first look up an SSO
 * configuration keyed by email domain and fall back to built-in or injected defaults when none of
 * the right type exists.
 */
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Torridor.Business.BO;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Sso;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Sso;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Api.Controllers
{
    public class AccountController : Controller
    {
        /// <summary>
        /// Dependencies arrive through the constructor and are only read afterwards; the private
        /// setters exist so Dispose can clear them.
        /// </summary>
        public IAccountBo AccountBo { get; private set; }
        public AuthManager AuthManager { get; private set; }
        public MsftProvider MsftProvider { get; private set; }
        public LdapProvider LdapProvider { get; private set; }
        public ActiveDirectoryOptions AdOptions { get; private set; }
        public ISsoConfigurationService SsoConfigService { get; private set; }

        public AccountController(IAccountBo accountBo, AuthManager authManager, MsftProvider msftProvider, LdapProvider ldapProvider, ActiveDirectoryOptions adOptions, ISsoConfigurationService ssoConfigService)
        {
            AccountBo = accountBo;
            AuthManager = authManager;
            MsftProvider = msftProvider;
            LdapProvider = ldapProvider;
            AdOptions = adOptions;
            SsoConfigService = ssoConfigService;
        }

        /// <summary>
        /// Clears the controller's references to its injected services before the base dispose;
        /// nothing here disposes the services themselves.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            AccountBo = null;
            AuthManager = null;
            MsftProvider = null;
            LdapProvider = null;
            AdOptions = null;
            SsoConfigService = null;

            base.Dispose(disposing);
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/loginGoogle/")]
        [AllowAnonymous]
        public async Task<IActionResult> LoginGoogle([Microsoft.AspNetCore.Mvc.FromBody]GoogleLoginToken login)
        {
          // If the login is sucssfully completed we need to return a token back
          var externId = await Torridor.Api.Services.auth.GapiProvider.AuthenticateGapiToken(login.token);
          // A null or empty id from the Google check means the token was not accepted, so no
          // account lookup is attempted.
          if (string.IsNullOrEmpty(externId))
          {
            return this.BadRequest("Could not verify user credentials.");
          }

          // A null result means no account is linked to this external id for the Google login
          // type, which yields the same generic error as a failed token.
          var userInfo = AccountBo.AuthenticateLogin(externId, UserLoginType.Google);
          if(userInfo != null)
          {
            var token = this.AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);

            // The exp claim is read back from the token just built and parsed as integer text, so
            // the client gets the same expiry the JWT carries; non-integer text would make
            // int.Parse throw.
            var exp = int.Parse(token.Payload["exp"].ToString());
            var tokenResult = new UserLoginResultDto()
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            };

            return Ok(tokenResult);
          }
          return this.BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/registerGoogle/")]
        [AllowAnonymous]
        public async Task<IActionResult> RegisterGoogle([Microsoft.AspNetCore.Mvc.FromBody] AccountRequestDto userRequest)
        {
          // The raw Google token is replaced by the verified external id, so the stored request
          // holds the id that LoginGoogle will later match, not the token.
          userRequest.idToken = await Torridor.Api.Services.auth.GapiProvider.AuthenticateGapiToken(userRequest.idToken);
          if (string.IsNullOrEmpty(userRequest.idToken))
          {
            return this.BadRequest("Could not verify user credentials.");
          }
          userRequest.loginType = UserLoginType.Google;
          string message;
          if (AccountBo.ValidateUserRequest(userRequest, out message))
          {
            await AccountBo.AddUserRequest(userRequest);
            return Ok();
          }
          else
          {
            return this.BadRequest(message);
          }
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/loginMsft/")]
        [AllowAnonymous]
        public async Task<IActionResult> LoginMsft([Microsoft.AspNetCore.Mvc.FromBody]MsftLoginToken login)
        {
          // Both values are set in each branch below, and together they decide which
          // AuthenticateMsftToken overload runs.
          string cloudType;
          string expectedClientId;

          // The email domain is read from the token before the token is verified, only to pick a
          // configuration; a null domain skips the lookup entirely.
          var emailDomain = MsftProvider.ExtractEmailDomainFromToken(login.token);
          SsoConfiguration msftConfig = emailDomain != null ? await SsoConfigService.GetConfigByEmailDomain(emailDomain) : null;

          // A configuration counts only when its SsoType is "microsoft" in any letter case; a
          // domain set up for Active Directory falls through to the defaults.
          if (msftConfig != null && msftConfig.SsoType.Equals("microsoft", StringComparison.OrdinalIgnoreCase))
          {
            cloudType = msftConfig.CloudType;
            expectedClientId = msftConfig.ClientId;
          }
          else
          {
            // With no client id, the single-argument overload is used below, so this cloudType
            // value is not passed on in that case.
            cloudType = "commercial";
            expectedClientId = null;
          }

          // If the login is sucssfully completed we need to return a token back
          var externId = string.IsNullOrEmpty(expectedClientId)
            ? await MsftProvider.AuthenticateMsftToken(login.token)
            : await MsftProvider.AuthenticateMsftToken(login.token, cloudType, expectedClientId, msftConfig.TenantId);
          // Reaching here with an id means the token passed the chosen overload's checks, either
          // the default one or the one bound to the domain's cloud, client and tenant.
          if (string.IsNullOrEmpty(externId))
          {
            return this.BadRequest("Could not verify user credentials.");
          }

          // Uses the Msft login type, so the same external id registered under another provider
          // does not match.
          var userInfo = AccountBo.AuthenticateLogin(externId, UserLoginType.Msft);
          if(userInfo != null)
          {
            var token = this.AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);

            var exp = int.Parse(token.Payload["exp"].ToString());
            var tokenResult = new UserLoginResultDto()
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            };

            return Ok(tokenResult);
          }
          return this.BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/registerMsft/")]
        [AllowAnonymous]
        public async Task<IActionResult> RegisterMsft([Microsoft.AspNetCore.Mvc.FromBody] AccountRequestDto userRequest)
        {
          // Picks the configuration exactly as LoginMsft does, so a user registers and later logs
          // in against the same cloud, client and tenant checks.
          var emailDomain = MsftProvider.ExtractEmailDomainFromToken(userRequest.idToken);
          var msftConfig = emailDomain != null ? await SsoConfigService.GetConfigByEmailDomain(emailDomain) : null;

          string externId;
          string cloudType;
          string expectedClientId;
          if (msftConfig != null && msftConfig.SsoType.Equals("microsoft", StringComparison.OrdinalIgnoreCase))
          {
            cloudType = msftConfig.CloudType;
            expectedClientId = msftConfig.ClientId;
          }
          else
          {
            cloudType = "commercial";
            expectedClientId = null;
          }
          externId = string.IsNullOrEmpty(expectedClientId)
            ? await MsftProvider.AuthenticateMsftToken(userRequest.idToken)
            : await MsftProvider.AuthenticateMsftToken(userRequest.idToken, cloudType, expectedClientId, msftConfig.TenantId);

          if (string.IsNullOrEmpty(externId)) return this.BadRequest("Could not verify user credentials.");

          // The token is swapped for the verified id before validation, so ValidateUserRequest and
          // AddUserRequest never see the raw Microsoft token.
          userRequest.idToken = externId;
          userRequest.loginType = UserLoginType.Msft;
          string message;
          {
            if (AccountBo.ValidateUserRequest(userRequest, out message))
            {
              await AccountBo.AddUserRequest(userRequest);
              return Ok();
            }
            else
            {
              return BadRequest(message);
            }
          }
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/loginWin")]
        [Authorize(AuthenticationSchemes = NegotiateDefaults.AuthenticationScheme)]
        public IActionResult LoginWindows()
        {
          // The Negotiate scheme on this action fills User.Identity.Name, and that name serves as
          // the external id for the Windows login type.
          var userInfo = AccountBo.AuthenticateLogin(this.User.Identity.Name, UserLoginType.Windows);
          if(userInfo != null)
          {
            var token = this.AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);

            var exp = int.Parse(token.Payload["exp"].ToString());
            var tokenResult = new UserLoginResultDto()
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            };

            return Ok(tokenResult);
          }
          return this.BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpGet]
        [Route("account/loginWin2")]
        [Authorize(AuthenticationSchemes = NegotiateDefaults.AuthenticationScheme)]
        public IActionResult LoginWindows2()
        {
          // Same steps as LoginWindows but reachable with GET, so a client can call it without
          // sending a request body.
          var userInfo = AccountBo.AuthenticateLogin(this.User.Identity.Name, UserLoginType.Windows);
          if (userInfo != null)
          {
            var token = this.AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);

            var exp = int.Parse(token.Payload["exp"].ToString());
            var tokenResult = new UserLoginResultDto()
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            };

            return Ok(tokenResult);
          }
          return this.BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/registerWindows/")]
        [Authorize(AuthenticationSchemes = NegotiateDefaults.AuthenticationScheme)]
        public async Task<IActionResult> RegisterWindows([Microsoft.AspNetCore.Mvc.FromBody] AccountRequestDto userRequest)
        {
          // An empty identity name is rejected here, before it could be stored as an empty
          // external id.
          if (string.IsNullOrEmpty(this.User.Identity.Name))
          {
            return this.BadRequest("Could not verify user credentials.");
          }

          // Any idToken the client sent is overwritten with the authenticated Windows name.
          userRequest.idToken = this.User.Identity.Name;
          userRequest.loginType = UserLoginType.Windows;
          string message;
          {
            if (AccountBo.ValidateUserRequest(userRequest, out message))
            {
              await AccountBo.AddUserRequest(userRequest);
              return Ok();
            }
            else
            {
              return BadRequest(message);
            }
          }
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/loginNoAuth")]
        [AllowAnonymous]
        public IActionResult LoginNoAuth([Microsoft.AspNetCore.Mvc.FromBody] NoAuthLogin login)
        {
          // The supplied name goes straight to AuthenticateLogin with the NoAuth type; this method
          // checks no other credential.
          var userInfo = AccountBo.AuthenticateLogin(login.name, UserLoginType.NoAuth);
          if (userInfo != null)
          {
            var token = this.AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);

            var exp = int.Parse(token.Payload["exp"].ToString());
            var tokenResult = new UserLoginResultDto()
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            };

            return Ok(tokenResult);
          }
          return this.BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/RegisterNoAuth/")]
        [AllowAnonymous]
        public async Task<IActionResult> RegisterNoAuth([Microsoft.AspNetCore.Mvc.FromBody] AccountRequestDto userRequest)
        {
          // Only the login type is set; idToken and the other fields are kept exactly as the
          // client sent them.
          userRequest.loginType = UserLoginType.NoAuth;
          string message;
          {
            if (AccountBo.ValidateUserRequest(userRequest, out message))
            {
              await AccountBo.AddUserRequest(userRequest);
              return Ok();
            }
            else
            {
              return BadRequest(message);
            }
          }
        }

        // --- Active Directory ---

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/loginAD")]
        [AllowAnonymous]
        public async Task<IActionResult> LoginAD([Microsoft.AspNetCore.Mvc.FromBody] ActiveDirectoryLogin login)
        {
          // Binds against the directory with the user's email and password; on failure the LDAP
          // result's own error message is returned instead of the generic one.
          var result = await AuthenticateAD(login.Email, login.Password);
          if (!result.Success)
          {
            return BadRequest(result.ErrorMessage);
          }

          // The directory object GUID, not the email, is the external id, so it still matches if
          // the user's email or UPN changes.
          var userInfo = AccountBo.AuthenticateLogin(result.ObjectGuid, UserLoginType.ActiveDirectory);
          if (userInfo != null)
          {
            var token = AuthManager.CreateSecurityToken(userInfo.Name, userInfo.Id);
            var exp = int.Parse(token.Payload["exp"].ToString());
            return Ok(new UserLoginResultDto
            {
              userName = userInfo.Name,
              bearerToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token),
              systemRoles = userInfo.SystemRole,
              expires = exp
            });
          }

          return BadRequest("Could not verify user credentials.");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Route("account/registerAD")]
        [AllowAnonymous]
        public async Task<IActionResult> RegisterAD([Microsoft.AspNetCore.Mvc.FromBody] AccountRequestDto userRequest)
        {
          var result = await AuthenticateAD(userRequest.email, userRequest.password);
          if (!result.Success)
          {
            return BadRequest(result.ErrorMessage);
          }

          // Stores the object GUID so that LoginAD can later match it through AuthenticateLogin.
          userRequest.idToken = result.ObjectGuid;
          userRequest.loginType = UserLoginType.ActiveDirectory;

          if (AccountBo.ValidateUserRequest(userRequest, out string message))
          {
            await AccountBo.AddUserRequest(userRequest);
            return Ok();
          }

          return BadRequest(message);
        }

        /// <summary>
        /// Resolves LDAP connection settings for the email's domain and returns the provider's bind
        /// result; input errors are reported through the same result type, with no exception.
        /// </summary>
        private async Task<LdapAuthResult> AuthenticateAD(string email, string password)
        {
          // Without an '@' no domain can be derived, so an InvalidCredentials result is returned
          // and no directory call is made.
          if (string.IsNullOrEmpty(email) || !email.Contains('@'))
          {
            return new LdapAuthResult
            {
              ErrorType = LdapAuthError.InvalidCredentials,
              ErrorMessage = "A valid email address is required."
            };
          }

          var domain = email.Split('@').Last().ToLowerInvariant();

          var adConfig = await SsoConfigService.GetConfigByEmailDomain(domain);

          string server;
          int port;
          bool useSsl;
          string upn;

          // A domain configuration is used only when its type is "activedirectory" in any letter
          // case; any other type, such as a Microsoft entry, uses the injected defaults.
          if (adConfig != null && adConfig.SsoType.Equals("activedirectory", StringComparison.OrdinalIgnoreCase))
          {
            // Each setting falls back on its own, so a configuration can override just the port
            // and still inherit the server and SSL flag from AdOptions.
            server = adConfig.LdapServer ?? AdOptions.Server;
            port = adConfig.LdapPort ?? AdOptions.Port;
            useSsl = adConfig.LdapUseSsl ?? AdOptions.UseSsl;
            var upnSuffix = adConfig.UpnSuffix;
            upn = !string.IsNullOrEmpty(upnSuffix) ? email.Split('@')[0] + "@" + upnSuffix : email;
          }
          else
          {
            server = AdOptions.Server;
            port = AdOptions.Port;
            useSsl = AdOptions.UseSsl;
            // Same rewrite as above, using the default suffix from AdOptions when no matching
            // domain configuration exists.
            upn = !string.IsNullOrEmpty(AdOptions.DefaultUpnSuffix) ? email.Split('@')[0] + "@" + AdOptions.DefaultUpnSuffix : email;
          }

          return LdapProvider.Authenticate(server, port, useSsl, upn, password);
        }

        [Microsoft.AspNetCore.Mvc.HttpGet]
        [Route("account/supportedLogins")]
        [AllowAnonymous]
        public UserLoginType GetSupportedLogins()
        {
          // Returns a single UserLoginType value that tells the client which login endpoints to
          // offer.
          return AccountBo.GetSupportedLogins();
        }

        [Microsoft.AspNetCore.Mvc.HttpGet]
        [Route("api/account/sso/lookup")]
        [AllowAnonymous]
        public async Task<SsoLookupResult> LookupSsoByEmail([Microsoft.AspNetCore.Mvc.FromQuery] string email)
        {
          // A missing or '@'-less email returns Found = false with no type hints, unlike the
          // unknown-domain case below.
          if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            return new SsoLookupResult { Found = false };

          var domain = email.Split('@').Last().ToLowerInvariant();
          var ssoConfig = await SsoConfigService.GetConfigByEmailDomain(domain);
          // An unknown domain still reports microsoft on the commercial cloud, the same default
          // that LoginMsft and RegisterMsft fall back to.
          if (ssoConfig == null)
            return new SsoLookupResult { Found = false, SsoType = "microsoft", CloudType = "commercial" };

          // Copies the domain's settings for the client to choose its login flow: client and
          // tenant ids for Microsoft, and server, port and SSL flag for LDAP.
          return new SsoLookupResult
          {
            Found = true,
            SsoType = ssoConfig.SsoType,
            CloudType = ssoConfig.CloudType,
            ClientId = ssoConfig.ClientId,
            TenantId = ssoConfig.TenantId,
            OrganizationName = ssoConfig.OrganizationName,
            LdapServer = ssoConfig.LdapServer,
            LdapPort = ssoConfig.LdapPort,
            LdapUseSsl = ssoConfig.LdapUseSsl
          };
        }
    }
}
