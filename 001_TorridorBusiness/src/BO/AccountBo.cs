/*
 * Handles account sign-up requests, login authentication and lookup of the current user's details,
 * all checked against the login types this host allows. AddUserRequest runs ValidateUserRequest
 * first and only then maps the DTO to a UserRequest entity, stores it and maps the saved row back.
 * AuthenticateLogin finds a stored Login by token and account type, stamps its last-login time and
 * returns user info. GetSupportedLogins returns the same configured set that ValidateUserRequest
 * and AuthenticateLogin test against.
 */
using Torridor.Business.Helpers;
using System;
using AutoMapper;
using Microsoft.Extensions.Options;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.BO
{
    // Host-wide configuration: which login providers this deployment will accept.
    public class AuthenticationSettings
    {
        /// <summary>
        /// Used as a bit set: a login type counts as allowed when ANDing it with this value gives a
        /// non-zero result.
        /// </summary>
        public UserLoginType AuthMethods { get; set; }
    }

    public class AccountBo : IAccountBo
    {
        private ITorridorRepository _repository;
        private IAuthService _authService;
        private IMapper _mapper;
        private AuthenticationSettings _authSettings;

        public AccountBo(ITorridorRepository Repo, IAuthService AuthService, IMapper Mapper, AuthenticationSettings AuthSettings)
        {
            _repository = Repo;
            _authService = AuthService;
            _mapper = Mapper;
            _authSettings = AuthSettings;
        }

        public UserLoginType GetSupportedLogins()
        {
            return _authSettings.AuthMethods;
        }


        /// <summary>
        /// Nothing is written unless validation passes. A failed check throws
        /// EntityValidationException carrying only the first failing message. The returned DTO is
        /// mapped from the entity that Add returned, after SaveChangesAsync.
        /// </summary>
        public async Task<AccountRequestDto> AddUserRequest(AccountRequestDto templateUser)
        {
            if (ValidateUserRequest(templateUser, out string ValidationMessage))
            {
                var newLogin = _mapper.Map<AccountRequestDto, UserRequest>(templateUser);

                var dbResult = _repository.Add(newLogin);
                await _repository.SaveChangesAsync();

                return _mapper.Map<UserRequest, AccountRequestDto>(dbResult);
            }
            else
            {
                throw new EntityValidationException { ValidationErrors = new string[] { ValidationMessage } };
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so the message names only
        /// that problem. The two duplicate checks query the repository and run only after all field
        /// checks have passed. On success the message is set to null.
        /// </summary>
        public bool ValidateUserRequest(AccountRequestDto? userRequest, out string ValidationMessage)
        {
            if (userRequest == null)
            {
                ValidationMessage = "Invalid login request.";
                return false;
            }
            if (string.IsNullOrEmpty(userRequest.handle))
            {
                ValidationMessage = "Name is required.";
                return false;
            }
            if (string.IsNullOrEmpty(userRequest.email))
            {
                ValidationMessage = "Email is required.";
                return false;
            }
            // Rejects None and any value that compares below it.
            if (userRequest.loginType <= UserLoginType.None)
            {
                ValidationMessage = "Authentication type is required.";
                return false;
            }
            // For example, if the request's type is Google but the Google bit is not set in the
            // configured AuthMethods, the AND gives 0 and the request is refused.
            if ((userRequest.loginType & _authSettings.AuthMethods) == 0)
            {
                ValidationMessage = "Authentication type is not supported by this host.";
                return false;
            }
            if (UserLoginType.Google == userRequest.loginType && string.IsNullOrEmpty(userRequest.idToken))
            {
                ValidationMessage = "Authentication token is required.";
                return false;
            }
            // Login is refused here even when the host configuration allows it.
            if (UserLoginType.Login == userRequest.loginType)
            {
                ValidationMessage = "This type of login is not supported.";
                return false;
            }
            // A match needs the same account type and a LoginData equal to the request's idToken.
            // This comparison is case-sensitive, unlike the lookup in AuthenticateLogin.
            if (this._repository.Get<Login>().Any(l => l.AccountType == userRequest.loginType && l.LoginData.Equals(userRequest.idToken)))
            {
                ValidationMessage = "This login is already approved for use with the system.";
                return false;
            }
            if (this._repository.Get<UserRequest>().Any(r => r.AccountType == userRequest.loginType && r.LoginData.Equals(userRequest.idToken)))
            {
                ValidationMessage = "This login is already registered with this system for approval.";
                return false;
            }
            ValidationMessage = null;
            return true;
        }

        public UserDetailsDto MyDetails()
        {
            // we could have done this a bit differently - not even asking for the user from the repository. But there is no harm in rechecking for user validity
            // and this is similar to the way other queries have been done for the project
            var theUser = _authService.AuthorizeSystemUser(SystemRole.None);
            // First throws if no User row has the id the auth service resolved.
            var dbResult = this._repository.Get<User>().First(u => u.Id == theUser.Id);

            return _mapper.Map<User, UserDetailsDto>(dbResult);


        }

        // This effectively, just looks up the login. The caller must verify the login token comes from the
        // required authentication service (Google etc.) After we authenticate a login to the correct system
        // we return a "JWT" token which can then be used to access the service.
        public UserInfo? AuthenticateLogin(string LoginToken, UserLoginType AccountType)
        {

            // The UserAccount navigation is loaded with the login because the status check and the
            // final mapping both read it. Lowering both sides makes the token match ignore case.
            var theLogin = this._repository.Get<Login>(nameof(Login.UserAccount)).FirstOrDefault(l => l.LoginData.ToLower().Equals(LoginToken.ToLower()) && l.AccountType == AccountType);

            // Each rejection returns null without saying why: a type the host does not allow, an
            // unknown login, or an account that is not Active.
            if ((AccountType & _authSettings.AuthMethods) == 0)
            {
                return null;
            }

            if (theLogin == null)
            {
                return null;
            }
            if (theLogin.UserAccount.Status != UserState.Active)
            {
                return null;
            }

            // The time is stored in UTC and saved before the user info is mapped and returned.
            theLogin.LastLogin = DateTime.UtcNow;

            _repository.SaveChanges();

            return _mapper.Map<User, UserInfo>(theLogin.UserAccount);
        }
    }
}
