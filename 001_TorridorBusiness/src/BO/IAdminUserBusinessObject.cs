using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.DTO.Users;

namespace Torridor.Business.BO;

/// <summary>
/// Defines user administration operations
/// </summary>
public interface IAdminUserBusinessObject
{
    /// <summary>
    /// Creates a user account from the supplied template.
    /// </summary>
    /// <param name="template">The user details to persist.</param>
    /// <returns>The created user details.</returns>
    Task<UserDetailsDto> Add ( UserDetailsDto template );

    /// <summary>
    /// Updates an existing user account from the supplied template.
    /// </summary>
    /// <param name="template">The user details to persist.</param>
    /// <returns>The updated user details.</returns>
    Task<UserDetailsDto> Update ( UserDetailsDto template );
    /// <summary>
    /// Deletes a user account.
    /// </summary>
    /// <param name="Id">The user identifier.</param>
    Task Delete ( Guid Id );

    /// <summary>
    /// Gets details for a user.
    /// </summary>
    /// <param name="Id">The user identifier.</param>
    /// <returns>The user details.</returns>
    UserDetailsDto Details ( Guid Id );

    /// <summary>
    /// Gets a list of users.
    /// </summary>
    /// <returns>The user list.</returns>
    IEnumerable<UserInfo> Get ();

    /// <summary>
    /// Sets whether a user account is active.
    /// </summary>
    /// <param name="Id">The user identifier.</param>
    /// <param name="Active">True to activate the account; otherwise false.</param>
    Task Toggle ( Guid Id, bool Active );
}
