/*
 * Checks users and customers against the editor allowance of the customer's license, fetching the
 * license from the injected licensing service on each call. CheckEditorCapacityAsync throws on an
 * over-capacity user. The two ValidateUserLicenseAsync overloads return a LicenseResult instead,
 * and the entity overload forwards the user's fields to the primitive one. Only active project
 * writers are checked; any other user passes. The customer check needs no user and flags a license
 * only when its current editors strictly outnumber the allowed maximum.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services.licensing;

public class UserLicenseService : IUserLicenseService
{
    #region private fields
    private ILicensingService _licensingService;
    #endregion private fields

    #region constructor
    public UserLicenseService(ILicensingService LicensingService)
    {
        _licensingService = LicensingService;
    }
    #endregion constructor

    #region business logic

    /// <summary>
    /// Throws if the given user (a project writer, currently active) is not
    /// covered by the customer's license editor allowance. No-op for
    /// non project writers, inactive users or unlicensed customers.
    /// </summary>
    public async Task CheckEditorCapacityAsync(User theUser)
    {
        // HasFlag tests one bit, so a role combination that includes ProjectWriter is still
        // checked.
        if (!theUser.SystemRole.HasFlag(SystemRole.ProjectWriter)
            || !theUser.Status.HasFlag(UserState.Active))
        {
            return;
        }

        TorridorLicense license = await _licensingService.GetCustomerLicenseDetailsAsync(theUser.CustomerId);

        // A customer without a license is not blocked here, whereas ValidateUserLicenseAsync
        // reports the same case as unlicensed.
        if (license == null)
        {
            return;
        }

        // A user already listed among the current editors always passes; a new user is refused
        // once the count reaches the maximum. With MaxEditors 5 and five editors listed, an
        // unlisted user throws and a listed one passes.
        if (!license.CurrentEditors.Contains(theUser.Id) && license.CurrentEditors.Count >= license.MaxEditors)
        {
            throw new TorridorValidationException($"This user cannot be licensed as an editor. Max {license.MaxEditors} editors exceeded.");
        }
    }

    /// <summary>
    /// Validates a user's (project writer) license
    /// and returns a detailed result
    /// </summary>
    public async Task<LicenseResult> ValidateUserLicenseAsync(User theUser)
    {
        return await ValidateUserLicenseAsync(theUser.Id, theUser.SystemRole, theUser.Status, theUser.CustomerId);
    }

    /// <summary>
    /// Primitive-based overload so the auth layer can validate
    /// license status without loading the full User entity.
    /// </summary>
    public async Task<LicenseResult> ValidateUserLicenseAsync(Guid userId, SystemRole systemRole, UserState userStatus, Guid customerId)
    {
        if (systemRole.HasFlag(SystemRole.ProjectWriter) && userStatus.HasFlag(UserState.Active))
        {
            TorridorLicense license = await _licensingService.GetCustomerLicenseDetailsAsync(customerId);

            if (license == null)
            {
                return new LicenseResult
                {
                    Licensed = false,
                    ValidationMessage = "This user edit is not licensed.",
                    LicenseDetails = null
                };
            }

            // A null ExpiresAtUtc means no expiry. Because this branch is tested first, an expired
            // license reports expiry even when the editor seats are also full.
            if (!license.IsValid || (license.ExpiresAtUtc != null && license.ExpiresAtUtc < DateTime.UtcNow))
            {
                return new LicenseResult
                {
                    Licensed = false,
                    ValidationMessage = "This user license has expired.",
                    LicenseDetails = license
                };
            }
            else if (!license.CurrentEditors.Contains(userId) && license.CurrentEditors.Count() >= license.MaxEditors)
            {
                return new LicenseResult
                {
                    Licensed = false,
                    ValidationMessage = $"This user cannot be licensed as an editor. Max {license.MaxEditors} editors exceeded.",
                    LicenseDetails = license
                };
            }

            return new LicenseResult() { Licensed = true, ValidationMessage = null, LicenseDetails = license };
        }
        // Users who are not active project writers count as licensed, with no license details
        // attached.
        return new LicenseResult() { ValidationMessage = null, Licensed = true, LicenseDetails = null };
    }


    /// <summary>
    /// Validates a customer/organization's license
    /// and returns a detailed result
    /// </summary>
    /// <param name="customerId">The customer whose license is checked.</param>
    public async Task<LicenseResult> ValidateCustomerLicenseAsync(Guid customerId)
    {
        TorridorLicense license = await _licensingService.GetCustomerLicenseDetailsAsync(customerId);

        if (license == null)
        {
            return new LicenseResult()
            {
                Licensed = false,
                ValidationMessage = "This is not a licensed operation",
                LicenseDetails = null
            };
        }
        else if (license.CurrentEditors.Count() > license.MaxEditors)
        {
            // Reached only when current editors strictly exceed MaxEditors: with a maximum of 5,
            // five editors pass and six fail.
            return new LicenseResult()
            {
                Licensed = false,
                ValidationMessage = "Max licensed editors exceeded",
                LicenseDetails = license
            };
        }
        return new LicenseResult() { Licensed = true, ValidationMessage = null, LicenseDetails = license };
    }
    #endregion business logic
}

/// <summary>
/// Encapuslates the detailed validation of a license
/// </summary>
public class LicenseResult
{
    /// <summary>
    /// False for a missing license, an invalid or expired license, or exceeded editor capacity.
    /// </summary>
    public bool Licensed { get; set; }

    /// <summary>
    /// Null whenever Licensed is true.
    /// </summary>
    public string ValidationMessage { get; set; }

    /// <summary>
    /// Null when no license was found or when the user was not subject to the check.
    /// </summary>
    public TorridorLicense LicenseDetails { get; set; }
}
