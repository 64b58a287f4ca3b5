/*
 * Exception for a licensing failure, built only from a message.
 */
namespace Torridor.Business.Exceptions;

public class TorridorLicenseException : Exception
{
    public TorridorLicenseException(string message) : base(message)
    {
    }
}
