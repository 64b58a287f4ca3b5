/*
 * Manages joining a project through a share token. A project admin opens a share, which sets a
 * token, a memo and a 24-hour expiry, or withdraws it. A user holding the token files, edits or
 * cancels an access request, and an admin of that project accepts it with a role, rejects it or
 * deletes it. Each public method authorizes the caller through AuthService before touching the
 * repository. Every method that notifies does so only after SaveChangesAsync has returned.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.lib;
using Torridor.Business.Helpers;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.DTO.Users;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;

namespace Torridor.Business.BO;

    public class ProjectSharingBo : IProjectSharingBo
{
    private IMapper Mapper;
    private IProjectEditService ProjectEditService;
    private INotificationService NotificationService;
    private IAuthService AuthService;
    private IUserDetailsService UserDetailsService;
    /// <summary>
    /// Add, Update and Delete calls on the repository are staged until SaveChangesAsync, which is
    /// why every mutating path ends with that call.
    /// </summary>
    private ITorridorRepository Repo;

        public ProjectSharingBo(IMapper Mapper, 
            IProjectEditService ProjectEditService, 
            INotificationService NotificationService,
            IAuthService AuthService,
            IUserDetailsService UserDetailsService,
            ITorridorRepository Repo)
        {
            this.Mapper = Mapper;
            this.ProjectEditService = ProjectEditService;
            this.NotificationService = NotificationService;
            this.AuthService = AuthService;
            this.UserDetailsService = UserDetailsService;
            this.Repo = Repo;
        }

        /// <summary>
        /// With on true this files a new Open request, and with on false it withdraws the caller's
        /// existing one. The expiry check applies only to filing, so a request can still be
        /// withdrawn after the share lapses. Members are refused in both directions. Withdrawing
        /// returns null rather than a result, so callers must allow for that.
        /// </summary>
        public async Task<ProjectAccessRequestInfo> RequestProject(string Token, bool on, string? Memo) 
        {
            User u = AuthService.AuthorizeSystemUser(SystemRole.ProjectReader);
            // The two named relations are requested with the project because the membership and
            // duplicate checks below read p.Users and p.AccessRequests.
            var p = Repo.Get<Project>("Users", "AccessRequests")
                    .FirstOrDefault(p => p.ShareToken == Token);
            if (p == null)
                throw new TorridorAuthorizationException("This is not a valid project share.");
            if (on)
                AssertShareOpen(p);
            if (p.Users.Any(pu => pu.UserId == u.Id))
                throw new TorridorAuthorizationException("This user already has an account for this project.");
            if (on && p.AccessRequests.Any(r => r.UserId == u.Id))
                throw new TorridorAuthorizationException("This project has already been requested.");
            if (!on && !p.AccessRequests.Any(r => r.UserId == u.Id))
                throw new TorridorAuthorizationException("This project has not already been requested.");
            if (on)
            {
                var request = new ProjectAccessRequest
                {
                    UserId = u.Id,
                    ProjectId = p.Id,
                    UserMemo = Memo,
                    SubmittedTimestamp = DateTime.UtcNow,
                    Status = ProjectAccessRequest.RequestStatus.Open
                };
                Repo.Add<ProjectAccessRequest>(request);
                await Repo.SaveChangesAsync();
                var result = Mapper.Map<ProjectAccessRequestInfo>(request);
                // The requester is appended to the admin list. They cannot already be in it,
                // because members were refused above.
                await NotificationService.NotifyProjectRequestAdded(GetAdminUserIds(p.Id).Append(u.Id), result);
                return result;
            }
            else
            {
                // After the guard above, a request for this user always exists here, so the null
                // check only protects the notification.
                var request = p.AccessRequests.Where(r => r.UserId == u.Id).FirstOrDefault();
                if (request != null)
                {                    
                    // This deletes every request this user has on the project, not just the first
                    // one found. A second request cannot be filed, though, because of the earlier
                    // duplicate check.
                    Repo.Delete<ProjectAccessRequest>(p.AccessRequests.Where(r => r.UserId == u.Id));
                    await Repo.SaveChangesAsync();
                    await NotificationService.NotifyProjectRequestDeleted(GetAdminUserIds(p.Id).Append(u.Id), request.Id.GetValueOrDefault());
                }
                return null;
            }
        }
 
        /// <summary>
        /// Only the memo is taken from the template; the owner check uses its Id and nothing else.
        /// Status is forced back to Open with a fresh timestamp, so a Rejected or Accepted request
        /// returns to Open. Unlike filing, this notifies every member of the project, not only
        /// admins, plus the owner.
        /// </summary>
        public async Task<ProjectAccessRequestInfo> UpdateMyRequest(ProjectAccessRequestInfo template)
        {
            var theRequest = AuthorizeRequestOwner(template.Id.GetValueOrDefault());

            theRequest.UserMemo = template.UserMemo;
            theRequest.SubmittedTimestamp = DateTime.UtcNow;

            theRequest.Status = ProjectAccessRequest.RequestStatus.Open;
            Repo.Update<ProjectAccessRequest>(theRequest);
            await Repo.SaveChangesAsync();

            var result = Mapper.Map<ProjectAccessRequestInfo>(theRequest);
            await NotificationService.NotifyProjectRequestUpdated(GetMemberUserIds(theRequest.ProjectId).Append(theRequest.UserId), result);
            return result;
        }

        /// <summary>
        /// The owner can delete their request whatever its status and whether or not the share is
        /// still open.
        /// </summary>
        public async Task CancelMyRequest(Guid RequestId)
        {
            var theRequest = AuthorizeRequestOwner(RequestId);
            Repo.Delete<ProjectAccessRequest>(new List<ProjectAccessRequest> { theRequest });
            await Repo.SaveChangesAsync();
            await NotificationService.NotifyProjectRequestDeleted(GetAdminUserIds(theRequest.ProjectId).Append(theRequest.UserId), RequestId);
        }

        /// <summary>
        /// A share with no expiry is treated the same as an expired one. Turning sharing off
        /// clears ShareExpires, so a withdrawn share is refused too.
        /// </summary>
        private static void AssertShareOpen(Project project)
        {
            if (project.ShareExpires == null || project.ShareExpires < DateTime.UtcNow)
                throw new TorridorAuthorizationException("This project share has expired.");
        }

        /// <summary>
        /// The request is looked up before the caller is authorized, so an unknown id throws the
        /// "not valid" message rather than a role error. Only the user who filed the request
        /// passes.
        /// </summary>
        private ProjectAccessRequest AuthorizeRequestOwner(Guid RequestId)
        {
            var request = Repo.Get<ProjectAccessRequest>("Project", "User")
                            .Where(p => p.Id == RequestId)
                            .FirstOrDefault();
            if (request == null)
                throw new TorridorAuthorizationException("This is not a valid project request.");
            var u = AuthService.AuthorizeSystemUser(SystemRole.ProjectReader);
            if (u.Id != request.UserId)
                throw new TorridorAuthorizationException("This is not an authorized project request.");
            return request;

        }
        /// <summary>
        /// A role of ProjectRole.None means reject; any other role accepts and becomes the member's
        /// role. The checks run in order: the caller is an admin of the request's project, the
        /// share is open, the request is still Open, and the requester is not yet a member.
        /// </summary>
        public async Task AdministerShareRequest(Guid RequestId, ProjectRole Role, string? Memo)
        {
            var theRequest = AuthorizeRequestAdmin(RequestId, out User AdminUser);
            // Requests cannot be accepted or rejected once the share has expired or been withdrawn.
            AssertShareOpen(theRequest.Project);
            if (theRequest.Status != ProjectAccessRequest.RequestStatus.Open)
                throw new TorridorAuthorizationException("This project request has already been processed.");
            if (Repo.Get<ProjectUser>().Any(pu => pu.UserId == theRequest.UserId && pu.ProjectId == theRequest.ProjectId))
                throw new TorridorAuthorizationException("This user is already a member of this project.");
            if (Role == ProjectRole.None)
            {
                theRequest.Status = ProjectAccessRequest.RequestStatus.Rejected;
                theRequest.AdminMemo = Memo;
                // The admin's name is stored, not their id.
                theRequest.AdministeredBy = AdminUser.Name;
                theRequest.AdministeredTimestamp = DateTime.UtcNow;
                Repo.Update<ProjectAccessRequest>(theRequest);
                await Repo.SaveChangesAsync();
                var result = Mapper.Map<ProjectAccessRequestInfo>(theRequest);
                await NotificationService.NotifyProjectRequestUpdated(GetMemberUserIds(theRequest.ProjectId).Append(theRequest.UserId), result);
                return;
            }
            var systemRole = Role.ToSystemRole();
            // On acceptance the requester must be an Active system user authorized for the system
            // role that ToSystemRole maps from the chosen project role. The failure message from
            // AuthUtils is passed straight through.
            if (!AuthUtils.AuthorizeSystemUser(theRequest.UserId, systemRole, UserState.Active, Repo, out User u, out string msg))
                throw new TorridorAuthorizationException(msg);
            var pu = new ProjectUser { ProjectId = theRequest.ProjectId, UserId = theRequest.UserId, Role = Role };
            Repo.Add<ProjectUser>(pu);
            try
            {
                // The membership is saved on its own before the request is marked Accepted.
                await Repo.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (ProjectUserConstraints.IsDuplicateMembership(ex))
            {
                throw new TorridorAuthorizationException("This user is already a member of this project.");
            }
            theRequest.Status = ProjectAccessRequest.RequestStatus.Accepted;
            theRequest.AdminMemo = Memo;
            theRequest.AdministeredBy = AdminUser.Name;
            theRequest.AdministeredTimestamp = DateTime.UtcNow;
            theRequest.InitialRole = Role;
            Repo.Update<ProjectAccessRequest>(theRequest);
            await Repo.SaveChangesAsync();
            var result2 = Mapper.Map<ProjectAccessRequestInfo>(theRequest);
            await NotificationService.NotifyProjectRequestUpdated(GetMemberUserIds(theRequest.ProjectId).Append(theRequest.UserId), result2);
            // The requester's details change once they gain a membership, so they are reloaded and
            // pushed after the request update.
            var ud = Mapper.Map<UserDetailsDto>(UserDetailsService.GetDetails(theRequest.UserId));
            await NotificationService.NotifyUserUpdated(ud);
        }

        /// <summary>
        /// Only a project admin may call this. Turning the share on while it is already on replaces
        /// the token and restarts the 24 hours, so the old token stops matching. For example,
        /// sharing at 10:00 UTC gives an expiry of 10:00 UTC the next day. This method sends no
        /// notifications and returns the refreshed project details.
        /// </summary>
        public async Task<ProjectDetailsDto> Share(Guid ProjectId, bool on, string? Memo)
        {
            var pu = AuthService.AuthorizeProjectAdmin(ProjectId);
            if (on)
            {
                string token;
                var g = new InviteCodeGenerator { CodeLength = 6 };
                // Codes are drawn until none of the existing projects holds the same token, so
                // each live token points to one project.
                do
                {
                    token = g.GenerateCode();
                }
                while (Repo.Get<Project>().Any(p => p.ShareToken == token));
                pu.Project.ShareToken = token;
                pu.Project.ShareMemo = Memo;
                pu.Project.ShareExpires = DateTime.UtcNow + TimeSpan.FromHours(24);
            }
            else
            {
                pu.Project.ShareToken = null;
                pu.Project.ShareMemo = null;
                pu.Project.ShareExpires = null;
                // Withdrawing removes every request for the project, whatever its status, together
                // with clearing the token, memo and expiry.
                await Repo.DeleteFromQuery<ProjectAccessRequest>(r => r.ProjectId == ProjectId);
            }
            Repo.Update<Project>(pu.Project);
            await Repo.SaveChangesAsync();
            return await ProjectEditService.Details(ProjectId);
            
        }
        /// <summary>
        /// An admin of the request's project can delete it in any status, even after the share has
        /// expired.
        /// </summary>
        public async Task AdminDeleteRequest(Guid RequestId)
        {
            var theRequest = AuthorizeRequestAdmin(RequestId, out User AdminUser);
            Repo.Delete<ProjectAccessRequest>(new List<ProjectAccessRequest> { theRequest });
            await Repo.SaveChangesAsync();
            await NotificationService.NotifyProjectRequestDeleted(GetAdminUserIds(theRequest.ProjectId).Append(theRequest.UserId), RequestId);
        }


        /// <summary>
        /// This returns the Open requests on every project where the caller's role includes the
        /// Administrator flag. Requests on expired shares are included, with ShareExpires passed
        /// along so the caller can tell them apart.
        /// </summary>
        public IEnumerable<AdministrableRequestInfo> GetAdministrableRequests()
        {
            
            var u = AuthService.AuthorizeSystemUser(SystemRole.ProjectReader);
            // Rows are narrowed to the caller in the query. The HasFlag test runs in memory after
            // AsEnumerable.
            var adminProjectIds = Repo.Get<ProjectUser>()
                .Where(pu => pu.UserId == u.Id)
                .AsEnumerable()
                .Where(pu => pu.Role.HasFlag(ProjectRole.Administrator))
                .Select(pu => pu.ProjectId)
                .ToHashSet();
            // A caller who administers no project gets an empty list without querying requests.
            if (adminProjectIds.Count == 0)
                return new List<AdministrableRequestInfo>();
            // Open requests are fetched first, then matched in memory against the set of admin
            // project ids.
            var requests = Repo.Get<ProjectAccessRequest>("Project", "User")
                .Where(r => r.Status == ProjectAccessRequest.RequestStatus.Open)
                .AsEnumerable()
                .Where(r => adminProjectIds.Contains(r.ProjectId))
                .ToList();
            return requests.Select(r => new AdministrableRequestInfo { 
                Request = Mapper.Map<ProjectAccessRequestInfo>(r),
                ProjectId = r.ProjectId,
                ProjectName = r.Project?.Name,
                ShareExpires = r.Project?.ShareExpires
            })
            .ToList();
        }

        /// <summary>
        /// This returns members of every role, not only admins; UpdateMyRequest and
        /// AdministerShareRequest notify this wider set.
        /// </summary>
        private List<Guid> GetMemberUserIds(Guid projectId)
        {
            return Repo.Get<ProjectUser>()
                .Where(pu => pu.ProjectId == projectId)
                .Select(pu => pu.UserId)
                .ToList();
        }

        /// <summary>
        /// HasFlag counts any role that includes Administrator, even when it is combined with other
        /// flags.
        /// </summary>
        private List<Guid> GetAdminUserIds(Guid projectId)
        {
            return Repo.Get<ProjectUser>()
                .Where(pu => pu.ProjectId == projectId)
                .AsEnumerable()
                .Where(pu => pu.Role.HasFlag(ProjectRole.Administrator))
                .Select(pu => pu.UserId)
                .ToList();
        }

        /// <summary>
        /// The caller must administer the project the request belongs to, not just any project. The
        /// admin user is taken from the membership that AuthorizeProjectAdmin returns.
        /// </summary>
        private ProjectAccessRequest AuthorizeRequestAdmin(Guid RequestId, out User AdminUser)
        {
            var request = Repo.Get<ProjectAccessRequest>("Project", "User")
                            .Where(p => p.Id == RequestId)
                            .FirstOrDefault();
            if (request == null)
                throw new TorridorAuthorizationException("This is not a valid project request.");
            var projectId = request.ProjectId;
            var pu = AuthService.AuthorizeProjectAdmin(projectId);
            AdminUser = pu.User;
            return request;
        }
    }
