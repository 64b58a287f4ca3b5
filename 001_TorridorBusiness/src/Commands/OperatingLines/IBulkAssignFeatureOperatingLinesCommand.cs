using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.Commands.OperatingLines
{
    // One versioning/save point for a bulk reassignment; Undo/Redo replays serialized
    // per-feature versions so it stays correct even if features were edited afterwards.
    public interface IBulkAssignFeatureOperatingLinesCommand : ICommand, IDisposable
    {
        /// <summary>
        /// Takes the entire list in one call, so the whole reassignment shares a single undo point.
        /// </summary>
        Task<CommandResult<List<FeatureOperatingLineAssignmentDto>>> Do(
            Guid HostProjectId,
            List<FeatureOperatingLineAssignmentDto> Assignments);
    }
}
