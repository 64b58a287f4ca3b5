using Torridor.Business.Exceptions;

namespace Torridor.Business.Services;

/// <summary>
/// Limits enforced on client-supplied Installation Description (customerRef)
/// values, mirroring the name rules. Normalisation keeps visually significant
/// line breaks (<see cref="TextNormaliser.NormaliseKeepingBreaks"/>).
/// </summary>
public static class InstallationDescriptionLimits
{
    public const int MaxLength = 4000;

    public static string? NormaliseAndValidate(string? value)
    {
        if (value is null) return null;
        // The length limit is checked after normalising, so it applies to the stored text, not the
        // raw input.
        var normalised = TextNormaliser.NormaliseKeepingBreaks(value);
        if (normalised.Length > MaxLength)
            throw new TorridorValidationException($"Installation Description must be {MaxLength} characters or fewer.");
        // Text that normalises to empty is stored as null, the same as no value.
        return normalised.Length == 0 ? null : normalised;
    }
}
