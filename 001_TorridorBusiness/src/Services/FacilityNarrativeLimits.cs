/*
 * Normalises optional narrative text, rejects results over MaxLength with a validation exception,
 * and returns null for null input or an empty result.
 */
using Torridor.Business.Exceptions;

namespace Torridor.Business.Services;

public static class FacilityNarrativeLimits
{
    public const int MaxLength = 8000;

    public static string? NormaliseAndValidate(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var n = TextNormaliser.NormaliseKeepingBreaks(value);
        // The limit applies to the normalised text, not the raw input.
        if (n.Length > MaxLength)
        {
            throw new TorridorValidationException($"Facility Narrative must be {MaxLength} characters or fewer.");
        }
        return n.Length == 0 ? null : n;
    }
}
