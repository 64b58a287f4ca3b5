namespace Torridor.Business.Commands.OperatingLines
{
    // Clears every manual/override operating-line assignment (IsSystem == false)
    // across the project, across the whole parent chain — matches the Identify
    // Relationships "Clear Overrides" button. Undoable as a whole
    // (restores the versioned original assignments).
    public interface IClearRelationshipOverridesCommand : ICommand, IDisposable
    {
        /// <summary>
        /// System assignments are left in place.
        /// </summary>
        Task<CommandResult<Guid>> Do(Guid HostProjectId);
    }
}
