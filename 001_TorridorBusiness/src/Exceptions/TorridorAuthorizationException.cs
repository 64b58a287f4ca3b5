/*
 * Exception for an authorization failure, built only from a message.
 */
namespace Torridor.Business.Exceptions;

public class TorridorAuthorizationException : Exception
{
    public TorridorAuthorizationException(string message) : base(message)
    {
    }
}
