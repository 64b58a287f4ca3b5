using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.Commands.OperatingLines
{
    // Cell-only save point for the operating-line table: upserts matrix cells
    // (including LineId == null "blocked/not available" cells) without touching
    // the operating-line set, so a matrix edit never versions the lines.
    public interface IUpsertOperatingLineMatrixCommand : ICommand, IDisposable
    {
        /// <summary>
        /// A null LineId is a valid blocked cell, not a missing value.
        /// </summary>
        Task<CommandResult<List<OperatingLineCellDto>>> Do(
            Guid HostProjectId,
            List<OperatingLineCellDto> Cells);
    }
}
