/*
 * Exception carrying an optional list of validation error messages, set after construction.
 */
namespace Torridor.Business.Exceptions;

public class EntityValidationException : Exception
{
    public IEnumerable<string>? ValidationErrors { get; set; }
}
