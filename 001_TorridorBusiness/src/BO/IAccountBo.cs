using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Users;
using Torridor.Business.Services;

namespace Torridor.Business.BO;

/// <summary>
/// Provides business logic for user account operations
/// </summary>
public interface IAccountBo
{
    /// <summary>
    /// Gets the details of the current user
    /// </summary>
    /// <returns>The user details</returns>
    UserDetailsDto MyDetails ();

    /// <summary>
    /// Gets the supported login providers
    /// </summary>
    /// <returns>The supported login types</returns>
    UserLoginType GetSupportedLogins ();

    /// <summary>
    /// Validates a user account request
    /// </summary>
    /// <param name="userRequest">The account request to validate</param>
    /// <param name="ValidationMessage">The validation message</param>
    /// <returns>True if the request is valid; otherwise false</returns>
    bool ValidateUserRequest ( AccountRequestDto userRequest, out string ValidationMessage );

    /// <summary>
    /// Submits a new user account request. Idempotent for un-actioned duplicates: if an
    /// AccountRequest with the same UserId already exists and is not Approved or Rejected,
    /// returns that existing request instead of inserting a second row. Terminal-state requests
    /// (Approved/Rejected) are always replaced by a fresh submission.
    /// </summary>
    /// <param name="templateUser">The details of the account being requested</param>
    /// <returns>The submitted (or pre-existing) AccountRequest</returns>
    Task<AccountRequestDto> AddUserRequest ( AccountRequestDto templateUser );

    /// <summary>
    /// Validates the user login
    /// <para>Also performs auto registration and auto acceptance, as applicable</para>
    /// </summary>
    /// <param name="LoginToken">The token provided by the login source</param>
    /// <param name="AccountType">The login source of the token</param>
    /// <returns>The user data</returns>
    UserInfo AuthenticateLogin ( string LoginToken, UserLoginType AccountType );
}
