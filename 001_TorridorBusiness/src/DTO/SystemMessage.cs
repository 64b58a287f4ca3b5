namespace Torridor.Business.DTO;

/// <summary>
/// Just a generic message, like an HTTP response doesn't have a status code
/// </summary>
public class SystemMessage
{
    /// <summary>
    /// Declared non-null but starts null until assigned.
    /// </summary>
    public string Message { get; set; } = null!;
}
