/*
 * Maps the old notes label token to description, covering the bare, braced and JSON labelField
 * forms.
 */
using System.Text.RegularExpressions;

namespace Torridor.Business.Services;

/// <summary>Rewrites legacy token vocab (<c>notes</c> became <c>description</c>).</summary>
public static class LegacyLabelTemplates
{
    private static readonly Regex LabelFieldNotes = new(
        "\"labelField\"\\s*:\\s*\"notes\"", RegexOptions.Compiled);

    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
    public static string? Rewrite(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // A whole value of notes, in any case and with any padding, becomes description.
        if (string.Equals(value.Trim(), "notes", System.StringComparison.OrdinalIgnoreCase)) return "description";
        var rewritten = value.Replace("{notes}", "{description}");
        // The JSON form is rewritten with no whitespace after the colon.
        rewritten = LabelFieldNotes.Replace(rewritten, "\"labelField\":\"description\"");
        return rewritten;
    }
}
