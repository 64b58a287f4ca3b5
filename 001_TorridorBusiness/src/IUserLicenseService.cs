using System;
using System.Threading.Tasks;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;

/// <summary>
/// Validates licenses at user and customer level; the first overload works from claim values
/// without loading the user, and the second relies on the Customer navigation already being loaded.
/// </summary>
public interface IUserLicenseService
{
    /// <summary>
    /// Validates a user's license against configured calculated licenses.
    /// Used for HTTP request validation where user ID is known.
    /// </summary>
    /// <param name="userId">The user's ID.</param>
    /// <param name="systemRole">System role from JWT claim.</param>
    /// <param name="userStatus">User state from JWT claim.</param>
    /// <param name="customerId">Customer ID from JWT claim.</param>
    /// <returns>License validation result.</returns>
    Task<LicenseResult> ValidateUserLicenseAsync(
        Guid userId,
        SystemRole systemRole,
        UserState userStatus,
        Guid customerId);

    /// <summary>
    /// Validates a user's license using User and Customer navigation properties.
    /// </summary>
    /// <param name="theUser">User entity with Customer loaded.</param>
    /// <returns>License validation result.</returns>
    Task<LicenseResult> ValidateUserLicenseAsync(User theUser);

    /// <summary>
    /// Validates a customer's license.
    /// </summary>
    /// <param name="customerId">Customer ID.</param>
    /// <returns>License validation result.</returns>
    Task<LicenseResult> ValidateCustomerLicenseAsync(Guid customerId);

    /// <summary>
    /// Validates editor capacity for the user's customer and throws if adding a new
    /// license would exceed the customer's maximum users.
    /// </summary>
    /// <param name="theUser">User entity to check.</param>
    Task CheckEditorCapacityAsync(User theUser);
}
