namespace Torridor.Business.Commands.OperatingLines
{
    // The algorithm itself runs in BO.PlacementAnalysisBusinessObject.BuildRelationships
    // (which already owns the HZD lock and the full rebuild write path); this command exists
    // so "create the placement" is undoable/redoable as one atomic action and the build runs
    // as its own versioned change set. Creating an (empty) placement is a separate, earlier
    // command so it survives the rebuild's undo.
    public interface IBuildRelationshipsCommand : ICommand, IDisposable
    {
        /// <summary>
        /// The BuildRunId names the run to execute and record.
        /// </summary>
        Task<CommandResult<Guid>> Do(Guid HostProjectId, Guid BuildRunId);
    }
}
