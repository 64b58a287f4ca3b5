/*
 * Pass/fail outcome of a COG check; Reason is set only by Invalid and stays null when the check
 * passes.
 */
namespace Torridor.Business.Services.Imagery;

public class CogValidationResult
{
    public bool IsValid { get; init; }
    public string? Reason { get; init; }

    public static CogValidationResult Valid() => new() { IsValid = true };
    public static CogValidationResult Invalid(string reason) => new() { IsValid = false, Reason = reason };
}
