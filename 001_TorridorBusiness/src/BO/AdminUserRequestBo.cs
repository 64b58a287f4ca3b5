/*
 * Turns pending account requests into active users or discards them, for callers holding the
 * Administrator system role. Both approval paths pass through createUserFromRegistration, which
 * builds a User with one Login and uses resolveCustomerId to pick its customer. The new user is
 * then checked with the license service, its request is deleted, and the repository is saved once
 * at the end. Approve also tracks the editor seats still free for each customer across the whole
 * batch. Any failed check throws before SaveChanges is reached.
 */
using AutoMapper;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Common.Units;

namespace Torridor.Business.BO;

/// <summary>
/// Lets administrators review, approve and reject pending account requests.
/// </summary>
public class AdminUserRequestBo : IAdminUserRequestBo {
    private ITorridorRepository Repo;
    private IAuthService AuthService;
    private IUserLicenseService LicenseService;
    private IMapper Mapper;

    public AdminUserRequestBo(ITorridorRepository Repo, IAuthService AuthService, IUserLicenseService licenseService, IMapper Mapper)
    {
        this.Repo = Repo;
        this.AuthService = AuthService;
        this.LicenseService = licenseService;
        this.Mapper = Mapper;
    }

    /// <summary>
    /// Get the customer for a registration, falling back to the default customer when none was given.
    /// </summary>
    /// <param name="Registration"></param>
    /// <returns></returns>
    private Guid resolveCustomerId(AccountRequestDto Registration) {
        // A customerId of Guid.Empty counts as absent, the same as null, so it falls through to
        // the default customer.
        if (Registration.customerId.HasValue && Registration.customerId.Value != Guid.Empty) {
            return Registration.customerId.Value;
        }
        // If more than one customer has IsDefault set, whichever the query yields first is used.
        Customer? defaultCustomer = Repo.Get<Customer>().FirstOrDefault(c => c.IsDefault);
        if (defaultCustomer == null)
            throw new TorridorValidationException("A customer must be assigned to approve this registration.");
        return defaultCustomer.Id;
    }

    /// <summary>
    /// Build a new active user with its login from a registration and add it to the repository.
    /// </summary>
    /// <param name="Registration"></param>
    /// <param name="Role"></param>
    /// <returns></returns>
    private User createUserFromRegistration(AccountRequestDto Registration, SystemRole Role) {
        Guid customerId = resolveCustomerId(Registration);
        User newUser = new User()
        {
            Id = Guid.NewGuid(),
            DateCreated = DateTime.UtcNow,
            DefaultUnits = UnitSystem.US,
            Email = Registration.email,
            Organization = Registration.organization,
            CustomerId = customerId,
            Name = Registration.handle,
            Status = UserState.Active,
            SystemRole = Role
        };
        // The login is tied to the new user's Id, so the user Id must be set before this point;
        // the registration's idToken is stored as the login data.
        newUser.Logins = new List<Login>()
        {
            new Login()
            {
                Id = Guid.NewGuid(),
                UserAccountId = newUser.Id,
                AccountType = Registration.loginType,
                LoginData = Registration.idToken
            }
        };
        // The entity returned by Add is kept and returned, not the one built above.
        newUser = Repo.Add(newUser);
        return newUser;
    }

    /// <summary>
    /// Approve a single registration and remove its pending request if there is one.
    /// </summary>
    /// <param name="Registration"></param>
    /// <param name="Role"></param>
    /// <returns></returns>
    public async Task<UserInfo> ApproveOne(AccountRequestDto Registration, SystemRole Role) {
        AuthService.AuthorizeSystemUser(SystemRole.Administrator);
        User dbResult = createUserFromRegistration(Registration, Role);
        // The license is checked after the user is built so that it sees the new user's role,
        // status and customer; a failure throws before anything is saved.
        LicenseResult license = await LicenseService.ValidateUserLicenseAsync(dbResult.Id, dbResult.SystemRole, dbResult.Status, dbResult.CustomerId);
        if (!license.Licensed)
            throw new TorridorValidationException("This user account is not licensed.");
        if (Registration.id.HasValue) {
            // First throws if the request id is not found, so a stale id stops the approval before
            // the save.
            UserRequest request = Repo.Get<UserRequest>().First(r => r.Id == Registration.id);
            Repo.Delete(new UserRequest[] { request });
        }
        Repo.SaveChanges();
        return Mapper.Map<User, UserInfo>(dbResult);
    }

    /// <summary>
    /// Approve a set of pending registrations, keeping each customer within its licensed editor count.
    /// </summary>
    /// <param name="RegistrationIds"></param>
    /// <param name="Role"></param>
    /// <returns></returns>
    public async Task<IEnumerable<UserInfo>> Approve(List<Guid> RegistrationIds, SystemRole Role) {
        AuthService.AuthorizeSystemUser(SystemRole.Administrator);
        Dictionary<Guid, int> remainingEditorsByCustomer = new Dictionary<Guid, int>();
        List<UserInfo> result = new List<UserInfo>();
        foreach (Guid id in RegistrationIds) {
            UserRequest dbRequest = Repo.Get<UserRequest>().First(r => r.Id == id);
            AccountRequestDto dtoRequest = Mapper.Map<AccountRequestDto>(dbRequest);
            // Only roles that carry the ProjectWriter bit use up an editor seat; other roles skip
            // the customer seat check.
            if (Role.HasFlag(SystemRole.ProjectWriter)) {
                Guid customerId = resolveCustomerId(dtoRequest);
                // The customer license is looked up once per customer per batch; later requests
                // for the same customer use the count stored in the dictionary.
                if (!remainingEditorsByCustomer.TryGetValue(customerId, out int remaining)) {
                    LicenseResult customerLicense = await LicenseService.ValidateCustomerLicenseAsync(customerId);
                    if (!customerLicense.Licensed || customerLicense.LicenseDetails == null)
                        throw new TorridorValidationException(customerLicense.ValidationMessage ?? "This user account is not licensed.");
                    // For example, MaxEditors 5 with 3 current editors gives 2: the first request
                    // stores 1, the second stores 0, and a third for that customer throws.
                    remaining = customerLicense.LicenseDetails.MaxEditors - customerLicense.LicenseDetails.CurrentEditors.Count;
                }
                if (remaining <= 0)
                    throw new TorridorValidationException("This user account is not licensed.");
                // The seat is taken before the user is built, so a later failure in this loop
                // still ends the whole batch without saving.
                remainingEditorsByCustomer[customerId] = remaining - 1;
            }
            User dbResult = createUserFromRegistration(dtoRequest, Role);
            LicenseResult userLicense = await LicenseService.ValidateUserLicenseAsync(dbResult);
            if (!userLicense.Licensed)
                throw new TorridorValidationException("This user account is not licensed.");
            result.Add(Mapper.Map<User, UserInfo>(dbResult));
            // The request is removed only after its user passes the license check.
            Repo.Delete(new UserRequest[] { dbRequest });
        }
        // Saved once, so users and request deletions from the whole list are saved together.
        Repo.SaveChanges();
        return result.AsEnumerable();
    }

    /// <summary>
    /// Remove a set of pending registrations.
    /// </summary>
    /// <param name="RegistrationIds"></param>
    /// <returns></returns>
    public Task Reject(List<Guid> RegistrationIds) {
        AuthService.AuthorizeSystemUser(SystemRole.Administrator);
        foreach (Guid id in RegistrationIds) {
            // An unknown id throws here, and SaveChangesAsync is then never reached for the whole
            // list.
            UserRequest request = Repo.Get<UserRequest>().First(r => r.Id == id);
            Repo.Delete(new UserRequest[] { request });
        }
        // The save task is returned to the caller to await rather than awaited here.
        return Repo.SaveChangesAsync();
    }

    /// <summary>
    /// Get all pending registrations.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<AccountRequestDto> Get() {
        AuthService.AuthorizeSystemUser(SystemRole.Administrator);
        // AsEnumerable moves the mapping into memory, so every request row is loaded before it is
        // mapped.
        IEnumerable<UserRequest> requests = Repo.Get<UserRequest>().AsEnumerable();
        return Mapper.Map<IEnumerable<UserRequest>, IEnumerable<AccountRequestDto>>(requests);
    }
}
