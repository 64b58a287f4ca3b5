using System.Text.RegularExpressions;
using Torridor.Business.Exceptions;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Services;

/// <summary>
/// One submittal-contact column with its bound, its normalisation flavour, and the shape accessors. The accessors let the validator walk the notification and the export together, run a rule once, and cover a field a new projection forgot.
/// </summary>
public sealed class SubmittalContactField
{
    /// <summary>
    /// The pattern also takes the whitespace around a break, so a line break with its indent folds
    /// to one space. A carriage return has already become a newline by the time this runs, and
    /// other break characters too.
    /// </summary>
    private static readonly Regex LineBreaks = new(@"\s*[\n\t]\s*", RegexOptions.Compiled);

    public string Label { get; }
    public int MaxLength { get; }
    public bool MultiLine { get; }
    public Func<ProjectDetailsDto, string?> FromDto { get; }
    public Action<ProjectDetailsDto, string?> ToDto { get; }
    public Func<Project, string?> FromEntity { get; }
    public Action<Project, string?> ToEntity { get; }
    public Func<ProjectMetadataDto, string?> FromMetadata { get; }
    public Action<ProjectMetadataDto, string?> ToMetadata { get; }

    internal SubmittalContactField(string label,
        int maxLength,
        bool multiLine,
        Func<ProjectDetailsDto, string?> fromDto,
        Action<ProjectDetailsDto, string?> toDto,
        Func<Project, string?> fromEntity,
        Action<Project, string?> toEntity,
        Func<ProjectMetadataDto, string?> fromMetadata,
        Action<ProjectMetadataDto, string?> toMetadata)
    {
        Label = label;
        MaxLength = maxLength;
        MultiLine = multiLine;
        FromDto = fromDto;
        ToDto = toDto;
        FromEntity = fromEntity;
        ToEntity = toEntity;
        FromMetadata = fromMetadata;
        ToMetadata = toMetadata;
    }

    /// <summary>
    /// Normalises a value for storage and enforces the limit, so stored, notified, and exported text all agree. Single-line fields fold a line break to a space — a break there would split a CSV row or a PDF column. Multi-line fields keep their breaks, with every other break character folded to a newline, so the value wraps as the lead typed it.
    /// </summary>
    public string? NormaliseAndValidate(string? value)
    {
        if (value is null) return null;

        var normalised = TextNormaliser.NormaliseKeepingBreaks(value);

        if (!MultiLine)
            normalised = LineBreaks.Replace(normalised, " ");

        // The limit is checked after normalisation, so trimmed ends and stripped marks do not
        // count against it. A 201-character name that trims to 200 passes.
        if (normalised.Length > MaxLength)
            throw new TorridorValidationException($"{Label} must be {MaxLength} characters or fewer.");

        // A value that normalises to nothing is stored as null, so whitespace alone never reads as
        // a filled-in field.
        return normalised.Length == 0 ? null : normalised;
    }
}
