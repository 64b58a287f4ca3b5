/*
 * Runs system-administrator operations on projects: listing, reading, creating, updating,
 * archiving or reactivating, and deleting. Every public method calls AuthorizeSysAdmin first. Each
 * method then reads or writes Project entities through the repository and maps them to and from
 * DTOs with AutoMapper. Changes are committed with SaveChangesAsync before any notification goes
 * out. Then the project's details are pushed, followed by one user-updated notification per
 * affected member. Update hands membership changes to SyncProjectUsers, which edits the tracked
 * ProjectUser rows and reports which users changed.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.Projects;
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
using Torridor.Common.Units;

namespace Torridor.Business.BO
{
    public class AdminProjectBusinessObject : IAdminProjectBusinessObject
    {
        private ITorridorRepository repo;
        private IMapper mapper;
        private IAuthService authService;
        private INotificationService notificationService;
        private IUserDetailsService userDetailsService;
        private IProjectEditService projectEditService;

        public AdminProjectBusinessObject(ITorridorRepository Repo, IMapper Mapper, IAuthService AuthService,
            INotificationService NotificationService, IUserDetailsService UserDetailsService,
            IProjectEditService ProjectEditor)
        {
            this.repo = Repo;
            this.mapper = Mapper;
            this.authService = AuthService;
            this.notificationService = NotificationService;
            this.userDetailsService = UserDetailsService;
            this.projectEditService = ProjectEditor;
        }

        /// <summary>
        /// Maps Active to ProjectState.Active or ProjectState.Archived, so false archives the
        /// project rather than deleting it. The Users include loads the memberships that drive the
        /// per-member notifications after the save.
        /// </summary>
        public async Task Toggle(Guid Id, bool Active)
        {
            this.AuthorizeSysAdmin();

            Project dbProject = this.repo.Get<Project>("Users").Where(p => p.Id == Id).FirstOrDefault();
            dbProject.Status = Active ? ProjectState.Active : ProjectState.Archived;
            this.repo.Update(dbProject);
            await repo.SaveChangesAsync();

            ProjectDetailsDto projectDetails = mapper.Map<ProjectDetailsDto>(dbProject);
            await notificationService.NotifyProjectUpdated(Id, projectDetails);
            
            foreach (ProjectUser pu in dbProject.Users)
            {
                UserDetailsDto userDetails = mapper.Map<UserDetailsDto>(userDetailsService.GetDetails(pu.UserId));
                await notificationService.NotifyUserUpdated(userDetails);
            }
        }

        /// <summary>
        /// All checks run before any mapping or repository call, so invalid input adds nothing.
        /// Feature labels are checked with no existing labels, and the installation description and
        /// submittal contacts are normalised in place on the template before it is mapped.
        /// </summary>
        public async Task<ProjectDetailsDto> Add(ProjectDetailsDto template)
        {
            this.AuthorizeSysAdmin();
            LabelFieldLimits.ValidateFeatureLabels(template.FeatureLabels, null);
            template.InstallationDescription = InstallationDescriptionLimits.NormaliseAndValidate(template.InstallationDescription);
            SubmittalContactLimits.NormaliseAndValidate(template);

            // Slippy math assumes metres.
            string? reason = UnitRegistry.NonMetreProjectionReason(template.ProjectionDef, template.Srid);
            // A non-null reason means the projection is not in metres. Add is the only method here
            // that checks it, since Update restores the stored projection.
            if (reason != null)
                throw new TorridorValidationException(UnitRegistry.NonMetreProjectionMessage(reason));

            Project entity = mapper.Map<ProjectDetailsDto, Project>(template)!;
            var dbEntity = repo.Add(entity);

            await repo.SaveChangesAsync();

            return mapper.Map<ProjectDetailsDto>(dbEntity);
        }

        /// <summary>
        /// The body and its user list are null-checked first because SyncProjectUsers treats the
        /// list as the full membership. An empty list removes every member, so a missing one must
        /// not be read as empty.
        /// </summary>
        public async Task<ProjectDetailsDto> Update(ProjectDetailsDto template)
        {
            this.AuthorizeSysAdmin();

            if (template == null)
                throw new TorridorValidationException("The request body is required.");
            if (template.Users == null)
                throw new TorridorValidationException("The project's user list is required. Send an empty list to remove every member.");
            if (template.Users.Any(u => u == null))
                throw new TorridorValidationException("The project's user list can't contain empty entries.");

            Project entity = this.repo.Get<Project>("Users").Where(p => p.Id == template.Id).First();
            // Only values that differ by ordinal comparison from the stored ones are normalised
            // and validated, so an unchanged value is written back as it is. The label check is
            // given the stored labels as well.
            LabelFieldLimits.ValidateFeatureLabels(template.FeatureLabels, entity.FeatureLabels);
            if (!string.Equals(template.InstallationDescription, entity.InstallationDescription, StringComparison.Ordinal))
                template.InstallationDescription = InstallationDescriptionLimits.NormaliseAndValidate(template.InstallationDescription);
            foreach (var field in SubmittalContactLimits.Fields)
                if (!string.Equals(field.FromDto(template), field.FromEntity(entity), StringComparison.Ordinal))
                    field.ToDto(template, field.NormaliseAndValidate(field.FromDto(template)));
            // The spatial reference is captured before mapping and restored afterwards, so
            // whatever the template carries, an update never changes Srid or ProjectionDef.
            var existingSrid = entity.Srid;
            var existingProjectionDef = entity.ProjectionDef;
            entity = mapper.Map(template, entity)!;
            entity.Srid = existingSrid;
            entity.ProjectionDef = existingProjectionDef;
            this.repo.Update(entity);

            // Membership sync runs after the scalar update but before the save, so both are
            // committed together.
            var usersModified = this.SyncProjectUsers(template, entity);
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

            ProjectDetailsDto result = mapper.Map<ProjectDetailsDto>(entity);
            await notificationService.NotifyProjectUpdated(template.Id, result);

            // Union adds current members to the edited users and drops repeats, so removed members
            // are notified too. Example: members A and B, template B and C: edits are A and C,
            // current members are B and C, and A, C and B are each notified once.
            foreach (Guid userId in usersModified.Union(entity.Users.Select(uu => uu.UserId)))
            {
                UserDetailsDto userDetails = mapper.Map<UserDetailsDto>(userDetailsService.GetDetails(userId));
                await notificationService.NotifyUserUpdated(userDetails);
            }
            return result;
        }

        public async Task Delete(Guid Id)
        {
            this.AuthorizeSysAdmin();

            // Details is read before deletion so the member list is still available for the
            // notifications sent once the project is gone.
            ProjectDetailsDto detailsCache = this.Details(Id);
            await projectEditService.Delete(Id);

            await notificationService.NotifyProjectDeleted(Id);
            foreach (var user in detailsCache.Users)
            {
                UserDetailsDto userDetails = mapper.Map<UserDetailsDto>(userDetailsService.GetDetails(user.UserId));
                await notificationService.NotifyUserUpdated(userDetails);
            }
        }

        public ProjectDetailsDto Details(Guid Id)
        {
            this.AuthorizeSysAdmin();
            Project query = this.repo.Get<Project>("Users.User", "Layers", "Criteria").Where(p => p.Id == Id).First();
            return mapper.Map<ProjectDetailsDto>(query);
        }

        public IEnumerable<ProjectInfo> Get()
        {
            this.AuthorizeSysAdmin();

            IQueryable<Project> query = this.repo.Get<Project>();
            return mapper.Map<List<ProjectInfo>>(query);
        }

        /// <summary>
        /// Brings the tracked memberships in line with template.Users through callbacks for
        /// deleted, added and updated entries. It returns the user Id of every change, and an Id
        /// can repeat.
        /// </summary>
        private List<Guid> SyncProjectUsers(ProjectDetailsDto template, Project target)
        {
            List<Guid> edits = new List<Guid>();

            if (target.Users == null)
                target.Users = new List<ProjectUser>();

            // More than one entry for the same user would decode one of them into the
            // other and throw a context-tracking error, which would surface as a 500.
            if (template.Users!.Where(u => !u.UserId.IsEmpty()).GroupBy(u => u.UserId).Any(g => g.Count() > 1))
                throw new TorridorValidationException("A user can only be added to a project once.");

            EntitySetUtils<ProjectDetailsDto.ProjectUserRole, ProjectUser, Guid>.SynchEntityLists(
                template.Users,
                target.Users,
                null,
                null,
                (item) => item.Id,
                (originalItem) => originalItem.Id,
                (deleted) =>
                {
                    target.Users.Remove(deleted);
                    this.repo.Delete(deleted);

                    edits.Add(deleted.UserId);
                },
                (added) =>
                {
                    // An entry without an Id gets a fresh Guid, which is written back to the
                    // template entry as well as to the new row.
                    if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                    ProjectUser newUser = new()
                    {
                        Id = added.Id,
                        LastProjectAccess = null,
                        ProjectId = target.Id,
                        UserId = added.UserId,
                        Role = added.Role
                    };
                    this.repo.Add(newUser);
                    target.Users.Add(newUser);
                    newUser.Project = target;
                    edits.Add(added.UserId);
                    return newUser;
                },
                (updated, original) =>
                {
                    // Only the role is copied onto a matched row. A user is recorded as edited
                    // only when the role actually changed.
                    if (!original.Role.Equals(updated.Role))
                    {
                        original.Role = updated.Role;
                        edits.Add(original.UserId);
                    }
                }
            );
            return edits;
        }

        /// <summary>
        /// Every public method calls this before touching the repository, and callers ignore the
        /// returned user.
        /// </summary>
        private User AuthorizeSysAdmin()
        {
            return this.authService.AuthorizeSystemUser(SystemRole.Administrator);
        }
    }
}
