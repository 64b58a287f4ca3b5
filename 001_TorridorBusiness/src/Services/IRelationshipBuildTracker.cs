namespace Torridor.Business.Services
{
    /// <summary>Reports whether a project's relationship build is running.</summary>
    public interface IRelationshipBuildTracker
    {
        /// <summary>
        /// This is a point-in-time read; a build may start or finish right after it returns.
        /// </summary>
        bool IsBuildActive(Guid projectId);
    }
}
