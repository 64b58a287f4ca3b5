namespace Torridor.Business.Services
{
    /// <summary>
    /// RunBuild takes a buildRunId from its caller, so one run can be tracked and reported under
    /// that id, and it returns a Guid.
    /// </summary>
    public interface IRelationshipBuilderService
    {
        /// <summary>Runs a relationship build for the project under the given build run.</summary>
        Task<Guid> RunBuild(Guid projectId, Guid buildRunId, CancellationToken ct);
    }
}
