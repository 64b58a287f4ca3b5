using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.Services.Auth
{
    /// <summary>
    /// Every Authorize method returns the current user's record for the checked scope, so a caller
    /// can reuse it without a second lookup. The feature batch forms check a set of FeatureIds
    /// against HostProjectId.
    /// </summary>
    public interface IAuthService
    {
        ProjectUser AuthorizeFeatureWrites(Guid HostProjectId, IEnumerable<Guid> FeatureIds);
        
        ProjectUser AuthorizeFeatureReads(Guid HostProjectId, IEnumerable<Guid> FeatureIds);
        
        /// <summary>
        /// Authorizes read-only access to a project. Returns the ProjectUser record for the current user.
        /// </summary>
        ProjectUser AuthorizeProjectReader(Guid ProjectId);

        /// <summary>
        /// Authorizes write access to a project. Returns the ProjectUser record for the current user.
        /// </summary>
        ProjectUser AuthorizeProjectWriter(Guid ProjectId);

        /// <summary>
        /// Authorizes project deletion. Returns the ProjectUser record for the current user.
        /// </summary>
        ProjectUser AuthorizeProjectDeleter(Guid ProjectId);

        /// <summary>
        /// Authorizes project administration. Returns the ProjectUser record for the current user.
        /// </summary>
        ProjectUser AuthorizeProjectAdmin(Guid ProjectId);

        /// <summary>
        /// This general form requires all four states and roles at once; the named Reader, Writer,
        /// Deleter and Admin methods cover the common combinations.
        /// </summary>
        ProjectUser AuthorizeProjectAccess(Guid ProjectId, ProjectState RequiredProjectStatus, UserState RequiredUserStatus, SystemRole RequiredSystemRole, ProjectRole RequiredProjectRole);

        ProjectUser AuthorizeFeatureReader(Guid FeatureId);
        ProjectUser AuthorizeFeatureWriter(Guid FeatureId);

        ProjectUser AuthorizeLayerReader(Guid LayerId);
        ProjectUser AuthorizeLayerWriter(Guid LayerId);
        ProjectUser AuthorizeCommandEditor(Guid CommandId);

        User AuthorizeSystemUser(SystemRole ExpectedRole);
        User AuthorizeActiveUser();
        /// <summary>
        /// The only async check here.
        /// </summary>
        Task<User> AuthorizeSysAdmin();
    }
}
