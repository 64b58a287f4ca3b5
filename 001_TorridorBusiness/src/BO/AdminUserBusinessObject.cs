/*
 * Runs system-administrator operations on users: listing, reading, creating, updating, activating
 * or deactivating, and deleting. Each public method calls AuthorizeSysAdmin first and works on
 * User entities through the repository, mapping to and from DTOs with AutoMapper. Add, Update and
 * Toggle run the license service's editor capacity check before SaveChangesAsync. After a
 * committed change, a user-updated notification is sent. It is followed by a project-updated
 * notification for each affected project, with details fetched from the project edit service.
 * Update delegates memberships to SyncUserProjects and the customer link to SyncUserCustomer.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services;
using Torridor.Common;
using Torridor.Common.Extensions;

namespace Torridor.Business.BO
{
    public class AdminUserBusinessObject : IAdminUserBusinessObject
    {
        private ITorridorRepository repo;
        private IMapper mapper;
        private IAuthService authService;
        private IUserLicenseService userLicenseService;
        private IProjectEditService projectEditService;
        private INotificationService notificationService;

        public AdminUserBusinessObject(ITorridorRepository Repo, IMapper Mapper,
            IAuthService AuthService, IUserLicenseService UserLicensingService,
            IProjectEditService projectEditService, INotificationService NotificationService)
        {
            this.repo = Repo;
            this.mapper = Mapper;
            this.authService = AuthService;
            this.userLicenseService = UserLicensingService;
            this.projectEditService = projectEditService;
            this.notificationService = NotificationService;
        }

        /// <summary>
        /// The customer is assigned after repo.Add and the capacity check runs before the save. The
        /// check therefore sees the finished entity, and nothing is saved if it throws.
        /// </summary>
        public async Task<UserDetailsDto> Add(UserDetailsDto template)
        {
            this.AuthorizeSysAdmin();

            User entity = mapper.Map<UserDetailsDto, User>(template)!;
            User dbEntity = repo.Add(entity);
            SyncUserCustomer(template, dbEntity);

            await userLicenseService.CheckEditorCapacityAsync(dbEntity);

            await repo.SaveChangesAsync();

            return mapper.Map<UserDetailsDto>(dbEntity);
        }

        /// <summary>
        /// A missing project list is rejected rather than treated as empty. SyncUserProjects reads
        /// the list as the user's complete membership, and an empty one removes every membership.
        /// </summary>
        public async Task<UserDetailsDto> Update(UserDetailsDto template)
        {
            this.AuthorizeSysAdmin();

            if (template == null)
                throw new TorridorValidationException("The request body is required.");
            if (template.Projects == null)
                throw new TorridorValidationException("The user's project list is required. Send an empty list to remove every project membership.");
            if (template.Projects.Any(p => p == null))
                throw new TorridorValidationException("The user's project list can't contain empty entries.");

            // Loading Projects.Project gives the sync the existing memberships. The entity is
            // tracked, so mapper.Map writes the template's fields straight onto it.
            User targetEntity = this.repo.Get<User>("Projects.Project", "Logins", "AccessRequests.Project", "Customer")
                .Where(u => u.Id == template.Id).First();
            mapper.Map(template, targetEntity);

            var touchedProjects = this.SyncUserProjects(template, targetEntity);
            SyncUserCustomer(template, targetEntity);

            // The capacity check comes after the membership and customer changes so it sees the
            // user as it will be saved.
            await userLicenseService.CheckEditorCapacityAsync(targetEntity);

            this.repo.Update(targetEntity);
            try
            {
                await repo.SaveChangesAsync();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when (ProjectUserConstraints.IsDuplicateMembership(ex))
            {
                // Only one row per (project, user) — a colliding add/edit lost the race to a
                // concurrent change. Surface it as a normal validation error.
                throw new TorridorValidationException("A user can only be added to a project once.", ex);
            }

            UserDetailsDto responseDto = mapper.Map<UserDetailsDto>(targetEntity);
            await notificationService.NotifyUserUpdated(responseDto);

            // The union covers projects whose membership changed, including ones the user left,
            // plus every current project. Each appears once, so all of them get fresh details.
            foreach (var touchedProjectId in touchedProjects.Union(targetEntity.Projects.Select(p => p.ProjectId)))
            {
                ProjectDetailsDto projectDetails = await projectEditService.Details(touchedProjectId);
                await notificationService.NotifyProjectUpdated(touchedProjectId, projectDetails);
            }
            return responseDto;
        }

        public async Task Delete(Guid Id)
        {
            this.AuthorizeSysAdmin();

            User? dbEntity = this.repo.Get<User>().Where(u => u.Id == Id).FirstOrDefault();
            // The details are captured before the delete so the project list survives for the
            // notifications. Status is then set to Inactive on that copy only, so listeners
            // receive the user as inactive.
            UserDetailsDto userDetails = this.Details(Id);

            this.repo.Delete(dbEntity);

            await repo.SaveChangesAsync();
            userDetails.Status = UserState.Inactive;
            
            await notificationService.NotifyUserUpdated(userDetails);
            foreach (var project in userDetails.Projects)
            {
                ProjectDetailsDto projectDetails = await projectEditService.Details(project.ProjectId);
                await notificationService.NotifyProjectUpdated(project.ProjectId, projectDetails);
            }
        }

        public async Task Toggle(Guid Id, bool Active)
        {
            this.AuthorizeSysAdmin();

            // The new status is set before the capacity check so the check sees it. The details
            // sent out are reread after the save.
            User dbUser = this.repo.Get<User>().Where(u => u.Id == Id).FirstOrDefault();
            dbUser.Status = Active ? UserState.Active : UserState.Inactive;

            await userLicenseService.CheckEditorCapacityAsync(dbUser);

            this.repo.Update(dbUser);
            await repo.SaveChangesAsync();

            UserDetailsDto userDetails = this.Details(Id);
            
            await notificationService.NotifyUserUpdated(userDetails);
            foreach (var project in userDetails.Projects)
            {
                ProjectDetailsDto projectDetails = await projectEditService.Details(project.ProjectId);
                await notificationService.NotifyProjectUpdated(project.ProjectId, projectDetails);
            }
        }

        public UserDetailsDto Details(Guid Id)
        {
            this.AuthorizeSysAdmin();
            User dbResult = this.repo.Get<User>("Logins", "Projects.Project", "Customer").Where(e => e.Id == Id).FirstOrDefault();
            return mapper.Map<UserDetailsDto>(dbResult);
        }

        public IEnumerable<UserInfo> Get()
        {
            this.AuthorizeSysAdmin();
            // Only Customer is included, and mapping to a List runs the query.
            IQueryable<User> query = this.repo.Get<User>("Customer");
            return this.mapper.Map<List<UserInfo>>(query);
        }

        // Administrators pick the customer in the user form, so unlike the self-service
        // profile this assigns freely and doesn't reject a change as out of scope.
        private void SyncUserCustomer(UserDetailsDto template, User targetEntity)
        {
            targetEntity.CustomerId = template.CustomerId;
        }

        /// <summary>
        /// Keys template entries and existing rows by membership row Id. Removed rows are deleted,
        /// new entries become ProjectUser rows for this user, and matched rows take the new role.
        /// It returns the project Id of every change.
        /// </summary>
        private List<Guid> SyncUserProjects(UserDetailsDto template, User target)
        {
            List<Guid> edits = new List<Guid>();

            if (target.Projects == null)
                target.Projects = new List<ProjectUser>();
            
            // More than one entry for the same project would decode one of them into the
            // other and throw a context-tracking error, which would surface as a 500.
            if (template.Projects!.Where(p => !p.ProjectId.IsEmpty()).GroupBy(u => u.ProjectId).Any(g => g.Count() > 1))
                throw new TorridorValidationException("A user can only be added to a project once.");

            EntitySetUtils<UserProjectInfo, ProjectUser, Guid>.SynchEntityLists(
                template.Projects,
                target.Projects,
                null,
                null,
                (item) => item.Id,
                (originalItem) => originalItem.Id,
                (deleted) =>
                {
                    target.Projects.Remove(deleted);
                    this.repo.Delete(deleted);
                    edits.Add(deleted.ProjectId);
                },
                (added) =>
                {
                    // A missing Id is generated and written back to the template entry. Unlike the
                    // project-side add, the last-access time is copied from the entry's
                    // LastOpened.
                    if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();

                    ProjectUser newProject = new ()
                    {
                        Id = added.Id,
                        LastProjectAccess = added.LastOpened,
                        ProjectId = added.ProjectId,
                        UserId = target.Id,
                        Role = added.Role
                    };
                    // The row is registered with the repository and the user's collection, and its
                    // User navigation is set, so either side reads it before the save.
                    this.repo.Add(newProject);
                    edits.Add(newProject.ProjectId);
                    target.Projects.Add(newProject);
                    newProject.User = target;

                    return newProject;
                },
                (updated, original) =>
                {
                    // A role change is the only edit applied to a matched row, and only a real
                    // change is reported.
                    if (original.Role != updated.Role)
                    {
                        original.Role = updated.Role;
                        edits.Add(original.ProjectId);
                    }
                }
            );

            return edits;
        }

        /// <summary>
        /// Every caller ignores the returned user.
        /// </summary>
        private User AuthorizeSysAdmin()
        {
            return this.authService.AuthorizeSystemUser(SystemRole.Administrator);
        }
    }
}
