using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

namespace Torridor.Business.Services;

/// <summary>
/// A legacy <c>declutterMode</c> of <c>none</c> is rewritten to <c>declutter</c>
/// once on import.
///
/// When the stored text holds exactly one such token it is replaced in place,
/// so the rest of the text stays as it was; otherwise the document is re-serialised.
/// </summary>
public static class LegacyLabelPlacement
{
    private const string Key = "declutterMode";
    private const string Container = "labelConfig";
    private const string Fixed = "none";
    private const string Automatic = "declutter";

    private const string AutomaticToken = "\"declutterMode\":\"declutter\"";

    private static readonly Regex NoneToken = new(
        "\"declutterMode\"\\s*:\\s*\"none\"",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        // Keep characters such as '<', '>' and '+' unescaped in the stored text.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [return: NotNullIfNotNull("value")]
    public static string? Rewrite(string? value, LabelConfigLocation location)
    {
        // A cheap text check avoids parsing rows that cannot hold the key.
        if (string.IsNullOrEmpty(value) || !value.Contains(Key, StringComparison.Ordinal))
            return value;

        try
        {
            if (JsonNode.Parse(value) is not JsonObject root) return value;

            // In layer styles the key lives under labelConfig; for any other location it is at the
            // root.
            var config = location == LabelConfigLocation.LayerStyles
                ? root[Container] as JsonObject
                : root;
            // Only the exact string "none" is rewritten, so other values and non-string values are
            // left as they are.
            if (config is null || !IsString(config[Key], Fixed)) return value;

            config[Key] = Automatic;

            // The in-place edit is tried only when there is exactly one token, since with several
            // the regex cannot tell which one is the real one.
            if (NoneToken.Count(value) == 1)
            {
                var rewritten = NoneToken.Replace(value, AutomaticToken, 1);
                // The edit is used only if it parses to the same document as the updated tree;
                // otherwise the whole document is re-serialised.
                if (JsonNode.DeepEquals(JsonNode.Parse(rewritten), root)) return rewritten;
            }

            // Re-serialising loses the stored spacing and key formatting, which is why the
            // in-place edit is tried first.
            return root.ToJsonString(WriteOptions);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or RegexMatchTimeoutException)
        {
            // Unparseable: keep the row intact and let validation reject it clearly.
            return value;
        }
    }

    /// <summary>
    /// Only a JSON string equal to the expected text matches; the number or boolean forms do not.
    /// </summary>
    private static bool IsString(JsonNode? node, string expected)
        => node is JsonValue value &&
           value.GetValueKind() == JsonValueKind.String &&
           value.GetValue<string>() == expected;
}
