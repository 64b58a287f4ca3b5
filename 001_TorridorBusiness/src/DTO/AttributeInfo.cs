namespace Torridor.Business.DTO;

/// <summary>
/// Minimal DTO for synchronization from client
/// </summary>
public class AttributeInfo
{
    public Guid Id { get; set; }
    public string? Criteria { get; set; }
    /// <summary>
    /// Declared non-null but unset on construction, so whoever fills this must assign it.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? Value { get; set; }
}
