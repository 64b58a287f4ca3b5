/*
 * An undoable command that applies one operating-line assignment in a host project and returns
 * that assignment.
 */
using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.Commands.OperatingLines
{
    public interface IAssignFeatureOperatingLinesCommand : ICommand, IDisposable
    {
        Task<CommandResult<FeatureOperatingLineAssignmentDto>> Do(
            Guid HostProjectId,
            FeatureOperatingLineAssignmentDto Assignment);
    }
}
