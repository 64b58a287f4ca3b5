namespace Torridor.Business.DTO;

/// <summary>
/// Minimal DTO for synchronization from client
/// </summary>
public class VersionableInfo : IVersionableInfo
{
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so entries may be sent without a ParentId.
    /// </summary>
    public Guid? ParentId { get; set; }
}
