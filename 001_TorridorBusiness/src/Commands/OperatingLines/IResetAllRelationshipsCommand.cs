namespace Torridor.Business.Commands.OperatingLines
{
    // Wipes the project's entire operating-line relationship table: clears every
    // feature's assignment (system + manual), soft-deletes every line and matrix
    // cell, and drops each feature to "not ready" — the full "scrap it and start
    // over" action behind the placement explorer's reset button, distinct from the
    // overrides-only clear. Undoable as a whole (every wiped assignment is versioned
    // before the tombstones), so the reset survives as an undo point in Timeline
    // History; redo unwinds the wipe. Cell confirmations go with the cells — a redo,
    // not an undo, restores calc_status, the same tradeoff the other bulk clears take.
    public interface IResetAllRelationshipsCommand : ICommand, IDisposable
    {
        /// <summary>
        /// Returns a Guid even though the reset produces no new entity.
        /// </summary>
        Task<CommandResult<Guid>> Do(Guid HostProjectId);
    }
}
