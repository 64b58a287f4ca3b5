using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Torridor.Business.Services;

/// <summary>
/// Puts submitted text into canonical form before it is stored. Strips the control characters and character-hiding marks that could otherwise alter how it is rendered in an email or PDF, and trims it to its own text.
/// </summary>
public static class TextNormaliser
{
    /// <summary>
    /// Vertical tab, form feed, next line and the Unicode line and paragraph separators. Without
    /// this step StripHidden would delete them as control or separator characters and join two
    /// lines into one word.
    /// </summary>
    private static readonly Regex OtherBreaks = new(@"[\v\f\u0085\u2028\u2029]", RegexOptions.Compiled);

    private static bool IsHidden(UnicodeCategory category) =>
        category == UnicodeCategory.Format
        || category == UnicodeCategory.Control
        || category == UnicodeCategory.LineSeparator
        || category == UnicodeCategory.ParagraphSeparator;

    /// <summary>Normalises text, keeping newlines and tabs and trimming the ends.</summary>
    public static string Normalise(string? text)
    {
        // Null and empty both come back as empty. NormaliseAndValidate has already returned for
        // null and maps empty back to null itself.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return StripHidden(text).Trim();
    }

    /// <summary>
    /// Normalises multi-line text by keeping genuine newlines. Every other line-break character becomes a bare newline before the shared rules run, so a break an export or a mail client honours is kept rather than stripped as a hidden character.
    /// </summary>
    public static string NormaliseKeepingBreaks(string? text)
    {
        var unified = string.IsNullOrEmpty(text)
            ? text
            : OtherBreaks.Replace(text, "\n");

        return Normalise(unified);
    }

    /// <summary>Removes the control characters and character-hiding marks, keeping a newline and a tab.</summary>
    private static string StripHidden(string text)
    {
        // CRLF is folded before a lone CR, so "\r\n" becomes one newline rather than two.
        var unified = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var sb = new StringBuilder(unified.Length);
        for (var i = 0; i < unified.Length; i++)
        {
            var ch = unified[i];
            // Tabs and newlines fall in the Control category and would otherwise be stripped along
            // with the rest.
            if (ch is '\n' or '\t')
            {
                sb.Append(ch);
                continue;
            }

            // A supplementary-plane code point spans two UTF-16 units, and some format marks sit outside the Basic Multilingual Plane. Judging the halves separately would answer for a character that is not the one stored.
            if (char.IsHighSurrogate(ch) && i + 1 < unified.Length && char.IsLowSurrogate(unified[i + 1]))
            {
                var rune = new Rune(ch, unified[i + 1]);
                i++;
                if (!IsHidden(Rune.GetUnicodeCategory(rune)))
                    sb.Append(ch).Append(unified[i]);
            }
            else if (!IsHidden(CharUnicodeInfo.GetUnicodeCategory(ch)))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
