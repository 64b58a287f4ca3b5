namespace Torridor.Business.Exceptions;

/// <summary>
/// Specific exception type to determine if the problem is a bad user-request or a much worse server-side issue
/// </summary>
public class TorridorValidationException : Exception
{
    public TorridorValidationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying cause attached while still classing the failure as a bad request.
    /// </summary>
    public TorridorValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
