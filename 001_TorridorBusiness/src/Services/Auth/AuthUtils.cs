/*
 * Holds the rule chains behind authorization as static methods that return true with the matched
 * entity, or false with a user-facing message. The project-scoped entry points differ only in how
 * they find the caller's ProjectUser row: by project id, or by the project that contains a given
 * feature, command or layer. Each one loads User.Customer and Project and passes the row to one
 * shared check. Checks run in a fixed order and the first failure decides the message, so
 * reordering them changes what callers report.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.Services.Auth
{
    public class AuthUtils
    {
        /// <summary>
        /// Loads the user with Customer, then checks existence, customer active, system role and
        /// user status in that order.
        /// </summary>
        public static bool AuthorizeSystemUser(Guid UserId, SystemRole RequiredSystemRole, UserState RequiredUserStatus, ITorridorRepository repo, out Torridor.Business.DomainEntities.Users.User? AuthorizedUser, out string ValidationMessage)
        {
            var u = repo.Get<Torridor.Business.DomainEntities.Users.User>("Customer").FirstOrDefault(u => u.Id == UserId);
            if (u == null)
            {
                ValidationMessage = "This is not a valid user id.";
                AuthorizedUser = null;
                return false;
            }

            if (!u.Customer.Active)
            {
                ValidationMessage = "This customer account is not available.";
                AuthorizedUser = null;
                return false;
            }

            // The role check is skipped unless RequiredSystemRole is above 0. Otherwise every bit
            // of it must be set on the user's SystemRole.
            if (RequiredSystemRole > 0 && !u.SystemRole.HasFlag(RequiredSystemRole))
            {
                ValidationMessage = "This user account is not authorized for this action.";
                AuthorizedUser = null;
                return false;
            }

            // Status is tested as a flag set, not by equality as AuthService.AuthorizeActiveUser
            // does.
            if (!u.Status.HasFlag(RequiredUserStatus))
            {
                ValidationMessage = "This user account is not available.";
                AuthorizedUser = null;
                return false;
            }

            // The message is empty on success, never null.
            ValidationMessage = string.Empty;
            AuthorizedUser = u;
            return true;
        }

        public static bool AuthorizeProjectUser(ITorridorRepository repo, Guid ProjectId, Guid UserId,
            ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole,
             out Torridor.Business.DomainEntities.Users.ProjectUser? AuthorizedProject, out string ValidationMessage)
        {
            // Fetch just the specific join record.
            var pu = repo.Get<Torridor.Business.DomainEntities.Users.ProjectUser>(
                    "User.Customer", "Project")
                .FirstOrDefault(pu =>
                    pu.User.Id == UserId &&
                    pu.Project.Id == ProjectId);

            // A missing row reaches the shared check as null, whether the project is absent or the
            // user is not a member of it.
            return AuthorizeProjectUser(pu, RequiredProjectStatus, RequiredUserStatus, RequiredSystemRole, RequiredProjectRole,
                out AuthorizedProject, out ValidationMessage);
        }

        /// <summary>
        /// Matches the caller's membership in a project whose MapFeatures include FeatureId. If
        /// several rows match, FirstOrDefault takes the first one.
        /// </summary>
        public static bool AuthorizeFeatureUser(ITorridorRepository repo, Guid FeatureId, Guid UserId,
            ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole,
             out Torridor.Business.DomainEntities.Users.ProjectUser? AuthorizedProject, out string ValidationMessage)
        {
            // Fetch just the specific join record.
            var pu = repo.Get<Torridor.Business.DomainEntities.Users.ProjectUser>(
                    "User.Customer", "Project")
                .FirstOrDefault(pu =>
                    pu.User.Id == UserId &&
                    pu.Project.MapFeatures.Any(m => m.Id == FeatureId));

            return AuthorizeProjectUser(pu, RequiredProjectStatus, RequiredUserStatus, RequiredSystemRole, RequiredProjectRole,
                out AuthorizedProject, out ValidationMessage);
        }

        /// <summary>
        /// Matches through the project's CommandTree.
        /// </summary>
        public static bool AuthorizeCommandUser(ITorridorRepository repo, Guid CommandId, Guid UserId,
            ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole,
             out Torridor.Business.DomainEntities.Users.ProjectUser? AuthorizedProject, out string ValidationMessage)
        {
            // Fetch just the specific join record.
            var pu = repo.Get<Torridor.Business.DomainEntities.Users.ProjectUser>(
                    "User.Customer", "Project")
                .FirstOrDefault(pu =>
                    pu.User.Id == UserId &&
                    pu.Project.CommandTree.Any(c => c.Id == CommandId));

            return AuthorizeProjectUser(pu, RequiredProjectStatus, RequiredUserStatus, RequiredSystemRole, RequiredProjectRole,
                out AuthorizedProject, out ValidationMessage);
        }

        /// <summary>
        /// Matches through the project's Layers.
        /// </summary>
        public static bool AuthorizeLayerUser(ITorridorRepository repo, Guid LayerId, Guid UserId,
            ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole,
             out Torridor.Business.DomainEntities.Users.ProjectUser? AuthorizedProject, out string ValidationMessage)
        {
            // Fetch just the specific join record.
            var pu = repo.Get<Torridor.Business.DomainEntities.Users.ProjectUser>(
                    "User.Customer", "Project")
                .FirstOrDefault(pu =>
                    pu.User.Id == UserId &&
                    pu.Project.Layers.Any(m => m.Id == LayerId));

            return AuthorizeProjectUser(pu, RequiredProjectStatus, RequiredUserStatus, RequiredSystemRole, RequiredProjectRole,
                out AuthorizedProject, out ValidationMessage);
        }

        /// <summary>
        /// Runs the shared chain: record present, customer active, system role, project role,
        /// project status, user status. Each HasFlag test passes only when every bit of the
        /// required value is set. For example, a requirement that combines two role flags fails for
        /// a user who holds only one of them.
        /// </summary>
        public static bool AuthorizeProjectUser(ProjectUser? TheProjectUser,
            ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole,
            out Torridor.Business.DomainEntities.Users.ProjectUser? AuthorizedProject, out string ValidationMessage)
        {
            // Validate ids and existence of project and user.
            if (TheProjectUser == null)
            {
                // A null record covers a missing project, feature, layer or command and a
                // non-member alike, so the message cannot tell them apart.
                AuthorizedProject = null;
                ValidationMessage = "This is not a valid user name, layer, or project.";
                return false;
            }

            if (!TheProjectUser.User.Customer.Active)
            {
                AuthorizedProject = null;
                ValidationMessage = "This customer account is not available.";
                return false;
            }

            // There is no zero guard here as there is in AuthorizeSystemUser. HasFlag with a zero
            // value returns true, so a zero requirement still passes.
            if (!TheProjectUser.User.SystemRole.HasFlag(RequiredSystemRole))
            {
                AuthorizedProject = null;
                ValidationMessage = "This user account is not configured to access projects.";
                return false;
            }

            // Validate project user role is appropriate.
            if (!TheProjectUser.Role.HasFlag(RequiredProjectRole))
            {
                AuthorizedProject = null;
                ValidationMessage = "This user account is not configured to access this project.";
                return false;
            }

            // Validate project status
            if (!TheProjectUser.Project.Status.HasFlag(RequiredProjectStatus))
            {
                AuthorizedProject = null;
                ValidationMessage = "This project is not available.";
                return false;
            }

            if (!TheProjectUser.User.Status.HasFlag(RequiredUserStatus))
            {
                AuthorizedProject = null;
                ValidationMessage = "This user account is not available.";
                return false;
            }

            // On success the same record the caller looked up is returned, with User.Customer and
            // Project already loaded.
            ValidationMessage = string.Empty;
            AuthorizedProject = TheProjectUser;
            return true;
        }
    }
}
