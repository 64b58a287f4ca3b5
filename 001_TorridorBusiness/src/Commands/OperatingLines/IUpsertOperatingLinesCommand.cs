using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.Commands.OperatingLines
{
    // One save point for the operating-line table: upserts lines and deletes the
    // given ids (lines + their cells) in a single versionable unit of work.
    public interface IUpsertOperatingLinesCommand : ICommand, IDisposable
    {
        /// <summary>
        /// Ids in DeleteIds also lose their cells within the same unit of work.
        /// </summary>
        Task<CommandResult<List<OperatingLineDto>>> Do(
            Guid HostProjectId,
            List<OperatingLineDto> Lines,
            List<Guid> DeleteIds);
    }
}
