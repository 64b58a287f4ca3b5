/*
 * Runs system-administrator operations on customers: create, update, delete, fetch one with its
 * users, and list a page. Every public method first calls AuthorizeSysAdmin, which throws unless
 * the current user holds the Administrator system role, and update and delete use the returned
 * admin to stop self-lockout. Changes go through the shared repository and are written with one
 * SaveChangesAsync per operation. Update and delete then push notifications for the customer and
 * each of its users, using details mapped after the save. Updates also re-check license data
 * against the count of active editor users before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.licensing;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common;

namespace Torridor.Business.BO
{

    /// <summary>
    /// business object for admin system customers
    /// </summary>
    public class AdminCustomerBusinessObject : IAdminCustomerBusinessObject
    {
        /// <summary>
        /// Injected collaborators shared by all operations; only the repository holds persisted
        /// state, and the others supply authorization, license checks, user details and
        /// notifications.
        /// </summary>
        private readonly ITorridorRepository _repo;
        private readonly IMapper _mapper;
        private readonly IAuthService _authService;
        private readonly INotificationService _notificationService;
        private readonly IUserDetailsService _userDetailsService;
        private readonly ILicensingService _licensingService;
        private readonly IUserLicenseService _userLicenseService;

        /// <summary>
        /// default constructor
        /// </summary>
        public AdminCustomerBusinessObject(ITorridorRepository repo, IMapper mapper,
            IAuthService authService, IUserDetailsService userDetailsService, ILicensingService licensingService,
            IUserLicenseService userLicenseService, INotificationService notificationService)
        {
            _repo = repo;
            _mapper = mapper;
            _authService = authService;
            _notificationService = notificationService;
            _userDetailsService = userDetailsService;
            _licensingService = licensingService;
            _userLicenseService = userLicenseService;
        }


        /// <summary>
        /// Add a new customer
        /// </summary>
        /// <param name="template">the template to create a customer from</param>
        /// <returns>the new customer details</returns>
        /// <exception cref="TorridorValidationException">thrown when the customer is invalid or cannot be created</exception>
        public async Task<CustomerDetailsDto> AddAsync(CustomerDetailsDto template)
        {
            // Authorization comes before any validation, so a non-admin caller gets the
            // authorization error even for an invalid template.
            await this.AuthorizeSysAdmin();
            if (_licensingService.hasSystemLicense)
            {
                throw new TorridorValidationException("Cannot create additional customers when a system license is configured.");
            }
            // Membership is only changed through UpdateAsync, where SyncCustomerUsers reassigns
            // users; a null or empty Users list passes.
            if (template.Users?.Any() == true) throw new TorridorValidationException("Cannot assign users during customer creation.");
            Customer entity = _mapper.Map<Customer>(template);
            // The id is always generated here, so any Id in the template is overwritten.
            entity.Id = Guid.NewGuid();
            // What ValidateLicenseAsync returns is stored, not the raw template string; an empty
            // or null string clears the license.
            entity.LicenseData = string.IsNullOrEmpty(template.LicenseData) ? null : await _licensingService.ValidateLicenseAsync(template.LicenseData);
            _repo.Add(entity);
            await _repo.SaveChangesAsync();
            return _mapper.Map<CustomerDetailsDto>(entity);
        }

        /// <summary>
        /// Update the details of a customer
        /// </summary>
        /// <param name="template">the template to update a customer from</param>
        /// <returns>the new customer details</returns>
        /// <exception cref="TorridorValidationException">thrown when the template is invalid</exception>
        /// <exception cref="KeyNotFoundException">thrown when the template customer cannot be found</exception>
        public async Task<CustomerDetailsDto> UpdateAsync(CustomerDetailsDto template)
        {
            User theAdmin = await this.AuthorizeSysAdmin();
            // Users are loaded with the customer so SyncCustomerUsers and the editor count below
            // see the current membership.
            Customer entity = await _repo.Get<Customer>(nameof(Customer.Users))
                .FirstOrDefaultAsync(c => c.Id == template.Id) ?? throw new KeyNotFoundException($"Customer {template.Id} not found.");
            // The check uses the template's Id and Active flag, so it blocks an admin from
            // deactivating the customer they belong to.
            if (!template.Active && theAdmin.CustomerId == template.Id)
            {
                throw new TorridorValidationException("You cannot deactivate your own customer account.");
            }
            // Only matters when the admin appears in the submitted user list; if absent, their own
            // state is not validated here.
            var currentAdmin = template.Users?.FirstOrDefault(u => u.Id == theAdmin.Id);
            if (currentAdmin != null)
            {
                if (!currentAdmin.Status.HasFlag(UserState.Active))
                {
                    throw new TorridorValidationException("You cannot deactivate your own user account.");
                }
                if (!currentAdmin.SystemRole.HasFlag(SystemRole.Administrator))
                {
                    throw new TorridorValidationException("You cannot remove your own administrator role.");
                }
            }
            // Mapping and syncing happen before the license checks so that the editor count
            // reflects the requested membership, not the stored one. A later exception leaves
            // these changes unsaved by this method.
            _mapper.Map(template, entity);
            this.SyncCustomerUsers(template, entity);
            // Validate license if provided
            var localLicense = await _licensingService.CheckLicenseAsync(template.LicenseData);
            int activeEditorCount = entity.Users.Count(u =>
                u.SystemRole.HasFlag(SystemRole.ProjectWriter) &&
                u.Status.HasFlag(UserState.Active));
            // A supplied license string must be valid on its own, whether or not the customer has
            // editors.
            if (!string.IsNullOrEmpty(template.LicenseData))
            {

                if (localLicense == null || !localLicense.IsValid)
                {
                    throw new TorridorValidationException("This is not a valid Torridor license string.");
                }
            }
            // Without active editors, no license is needed. With them, a valid license is
            // required, and MaxEditors caps the count only when it is above zero. Example:
            // MaxEditors 3 with 4 active ProjectWriter users throws, while MaxEditors 0 with 4
            // users passes.
            if (activeEditorCount > 0)
            {
                if (localLicense == null || !localLicense.IsValid)
                {
                    throw new TorridorValidationException(
                        "This customer cannot host editor accounts without a valid license.");
                }
                if (localLicense.MaxEditors > 0 && activeEditorCount > localLicense.MaxEditors)
                {
                    throw new TorridorValidationException(
                        $"This license allows {localLicense.MaxEditors} editor(s), but this customer has {activeEditorCount} active editor(s).");
                }
            }
            // Same conversion as in AddAsync: stored value comes from ValidateLicenseAsync, null
            // when no license string was sent.
            entity.LicenseData = string.IsNullOrEmpty(template.LicenseData) ? null : await _licensingService.ValidateLicenseAsync(template.LicenseData); ;
            _repo.Update(entity);
            await _repo.SaveChangesAsync();
            var result = _mapper.Map<CustomerDetailsDto>(entity);
            // Notifications go out only after the save succeeds, built from the mapped result.
            await this.NotifyCustomerAndUsersAsync(result);
            return result;
        }

        /// <summary>
        /// Sync the customer's user list
        /// </summary>
        /// <param name="template">the template with user set</param>
        /// <param name="target">the target to sync with the users</param>
        public void SyncCustomerUsers(CustomerDetailsDto template, Customer target)
        {
            // Both lists are made non-null so the sync helper never receives a null collection.
            template.Users ??= [];
            target.Users ??= [];
            // Items are matched by user Id. The three callbacks handle users missing from the
            // template, users new to the template, and users present in both.
            EntitySetUtils<UserInfo, User, Guid>.SynchEntityLists(
                template.Users,
                target.Users,
                null,
                null,
                item => item.Id,
                originalItem => originalItem.Id,
                deleted =>
                {
                    // A removed user cannot be left without a customer: they move to the default
                    // customer. If none exists, or this customer is the default, the removal
                    // throws.
                    Customer? defaultCustomer = _repo.Get<Customer>().FirstOrDefault(c => c.IsDefault);
                    if (defaultCustomer != null && defaultCustomer.Id != target.Id)
                        deleted.CustomerId = defaultCustomer.Id;
                    else throw new TorridorValidationException("Cannot remove user without a reassignment target.");
                    _repo.Update(deleted);
                },
                added =>
                {
                    // Added users must already exist; First throws InvalidOperationException if no
                    // user has that Id. The user is moved to this customer and takes the
                    // template's role and status.
                    User entity = _repo.Get<User>()
                        .Where(u => u.Id == added.Id)
                        .First();
                    entity.CustomerId = target.Id;
                    entity.SystemRole = added.SystemRole;
                    entity.Status = added.Status;
                    target.Users.Add(entity);
                    return entity;
                },
                (updated, original) =>
                {
                    // For users already in the customer, only role and status are copied from the
                    // template; other user fields are not changed here.
                    original.SystemRole = updated.SystemRole;
                    original.Status = updated.Status;
                });
        }

        /// <summary>
        /// Delete a customer by id
        /// </summary>
        /// <param name="id">the id to delete the customer by</param>
        /// <exception cref="TorridorValidationException">if the customer cannot be deleted due to validation issues</exception>
        public async Task DeleteAsync(Guid id)
        {
            User theAdmin = await this.AuthorizeSysAdmin();
            // Details are read before deletion so the user list is still available for
            // notifications afterwards; a missing customer returns without error.
            CustomerDetailsDto? customerDetails = await this.GetDetailsForNotifyAsync(id);
            if (customerDetails is null) { return; }
            var entity = await _repo.Get<Customer>()
                .FirstOrDefaultAsync(c => c.Id == id);
            if (entity != null)
            {
                // The default customer is the reassignment target for removed users, so it is
                // protected from deletion.
                if (entity.IsDefault) { throw new TorridorValidationException("The default customer cannot be deleted."); }
                if (theAdmin.CustomerId == id) { throw new TorridorValidationException("An admin can't delete their own customer account."); }
                // The customer's users are deleted with it, not reassigned as in
                // SyncCustomerUsers.
                if (entity.Users != null && entity.Users.Any()) _repo.Delete<User>(entity.Users);
                _repo.Delete(entity);
                await _repo.SaveChangesAsync();
            }
            // The deletion notice uses only the id, since the customer no longer exists.
            await _notificationService.NotifyCustomerDeleted(id);
            if (customerDetails != null)
                await NotifyAffectedUsersAsync(customerDetails.Users.Select(u => u.Id));
        }

        /// <summary>
        /// Get a customer by id
        /// </summary>
        /// <param name="id">the id to search by</param>
        /// <returns>the details</returns>
        /// <exception cref="KeyNotFoundException">if the customer is not found</exception>
        public async Task<CustomerDetailsDto> DetailsAsync(Guid id)
        {
            await this.AuthorizeSysAdmin();
            // Include paths are dotted strings, giving Users.Logins and Users.Projects.Project so
            // the details DTO can show logins and project memberships.
            Customer entity = await _repo.Get<Customer>(
                nameof(Customer.Users) + $".{nameof(User.Logins)}",
                nameof(Customer.Users) + $".{nameof(User.Projects)}" + $".{nameof(ProjectUser.Project)}"
                        )
                .FirstOrDefaultAsync(c => c.Id == id) ?? throw new KeyNotFoundException($"Customer {id} not found.");
            return _mapper.Map<CustomerDetailsDto>(entity);
        }


        /// <summary>
        /// Get a listing of customer summaries
        /// </summary>
        /// <param name="page">the page indexer</param>
        /// <param name="pageSize">the page size</param>
        /// <returns>a list of info objects for all customers, can be empty</returns>
        public async Task<List<CustomerInfo>> GetAsync(int page = 0, int pageSize = 50)
        {
            await this.AuthorizeSysAdmin();
            // Ordering by name keeps paging consistent between calls. Example: page 2 with
            // pageSize 50 skips 100 customers and returns up to 50.
            var items = await _repo.Get<Customer>(nameof(Customer.Users))
                .OrderBy(c => c.Name)
                .Skip(page * pageSize).Take(pageSize).ToListAsync();
            return _mapper.Map<List<CustomerInfo>>(items);
        }

        private async Task<CustomerDetailsDto?> GetDetailsForNotifyAsync(Guid id)
        {

            // Unlike DetailsAsync, this load does no authorization and returns null instead of
            // throwing when the customer is missing.
            var entity = await _repo.Get<Customer>(nameof(Customer.Users))
                .FirstOrDefaultAsync(c => c.Id == id);
            return entity is null ? null : _mapper.Map<CustomerDetailsDto>(entity);
        }

        /// <summary>
        /// Wraps the synchronous details lookup in a completed task so callers can await it like
        /// the other helpers.
        /// </summary>
        private Task<UserDetailsDto> GetUserDetailsForNotify(Guid userId)
        {
            var entity = _userDetailsService.GetDetails(userId);
            return Task.FromResult(_mapper.Map<User, UserDetailsDto>(entity));
        }

        private async Task NotifyCustomerAndUsersAsync(CustomerDetailsDto customer)
        {
            await _notificationService.NotifyCustomerUpdated(customer);
            // Each user's details are fetched fresh through the user details service, not taken
            // from the customer DTO.
            foreach (var uid in customer.Users.Select(u => u.Id))
            {
                var userDetails = await GetUserDetailsForNotify(uid);
                await _notificationService.NotifyUserUpdated(userDetails);
            }
        }

        private async Task NotifyAffectedUsersAsync(IEnumerable<Guid> userIds)
        {
            foreach (var uid in userIds)
            {
                var userDetails = await GetUserDetailsForNotify(uid);
                // Users deleted with their customer have no details left to send.
                if (userDetails != null) await _notificationService.NotifyUserUpdated(userDetails);
            }
        }

        /// <summary>
        /// AuthorizeSystemUser returning null means the check failed, which becomes an
        /// authorization exception; on success the admin user is returned for self-protection
        /// checks.
        /// </summary>
        private async Task<User> AuthorizeSysAdmin()
            => await Task.FromResult(_authService.AuthorizeSystemUser(SystemRole.Administrator)
            ?? throw new TorridorAuthorizationException("System administrator role required."));

    }
}
