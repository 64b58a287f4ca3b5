/*
 * Checks label text lengths before saving, whether the text is a plain string or JSON whose label
 * fields are read inside the parsed document. Each validator returns early when the value matches
 * the stored one, caps the raw UTF-8 size, then parses. Oversized values that the stored JSON
 * already held at the same field path are exempt, so they can be saved back unchanged. Failures
 * surface as TorridorValidationException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torridor.Business.Exceptions;

namespace Torridor.Business.Services;

/// <summary>
/// Label length rules shared by the project and feature services. A label template
/// is stored wholesale inside JSON, so each field is checked inside the parsed document.
/// </summary>
public static class LabelFieldLimits
{
    /// <summary>
    /// The template and font limits count UTF-16 characters (string.Length), while the byte caps
    /// below count the UTF-8 bytes of the whole JSON text.
    /// </summary>
    public const int LabelTemplateMaxLength = 300;
    public const int LabelFontFaceMaxLength = 100;
    public const int FeatureLabelsMaxBytes = 4096;
    public const int LayerStylesMaxBytes = 65536;
    private const string LabelConfigProperty = "labelConfig";
    private const string LabelConfigPrefix = "labelConfig.";

    /// <summary>
    /// These are the fields looked for inside a labelConfig object, and the same table is used at
    /// the root of feature labels.
    /// </summary>
    private static readonly (string Name, FieldKind Kind)[] LabelConfigFields =
    {
        ("labelTemplate", FieldKind.Template),
        ("labelField", FieldKind.Template),
        ("fontFace", FieldKind.FontFace),
    };

    /// <summary>
    /// Only labelField is checked at the layer-style root; template and font face are checked only
    /// under labelConfig.
    /// </summary>
    private static readonly (string Name, FieldKind Kind)[] LayerStylesRootFields =
    {
        ("labelField", FieldKind.Template),
    };

    private enum FieldKind { Template, FontFace }

    public static void ValidateLabelText(string? value, string? stored = null)
    {
        // An unchanged value passes even when it is over the limit, so existing long text does not
        // block other edits.
        if (value is null || string.Equals(value, stored, StringComparison.Ordinal)) return;
        if (value.Length > LabelTemplateMaxLength)
            throw new TorridorValidationException($"Label text must be {LabelTemplateMaxLength} characters or fewer.");
    }

    public static void ValidateFeatureLabels(string? value, string? stored = null)
    {
        if (string.IsNullOrEmpty(value) || string.Equals(value, stored, StringComparison.Ordinal)) return;
        // The byte size is checked before parsing, so an oversized body is never parsed.
        if (System.Text.Encoding.UTF8.GetByteCount(value) > FeatureLabelsMaxBytes)
            throw new TorridorValidationException("Project label settings are too large.");

        using var doc = TryParse(value);
        // Unparseable text or a non-object root, such as a JSON string or array, is treated as a
        // bare template and held to the 300-character limit.
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            // Not an envelope. A bare template string is its own field.
            if (value.Length > LabelTemplateMaxLength)
                throw new TorridorValidationException($"Project label template must be {LabelTemplateMaxLength} characters or fewer.");
            return;
        }

        // Exemptions are keyed by field path and exact text, so an oversized value is allowed only
        // where the stored document already had it. For example, a stored 400-character
        // labelTemplate stays valid until it is edited.
        var exempt = new HashSet<(string Field, string Value)>();
        using (var storedDoc = TryParse(stored))
        {
            if (storedDoc?.RootElement.ValueKind == JsonValueKind.Object)
                CollectFields(storedDoc.RootElement, LabelConfigFields, "", exempt);
        }

        CheckFields(doc.RootElement, LabelConfigFields, "", exempt,
            templateNoun: "Project label template", invalidMessage: "Project label settings are not valid.");
    }

    public static void ValidateLayerStyles(string? value, string? stored = null)
    {
        if (string.IsNullOrEmpty(value) || string.Equals(value, stored, StringComparison.Ordinal)) return;
        if (System.Text.Encoding.UTF8.GetByteCount(value) > LayerStylesMaxBytes)
            throw new TorridorValidationException("Layer style is too large.");

        using var doc = TryParse(value);
        // Unlike feature labels, a layer style must be a JSON object.
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new TorridorValidationException("Layer style is not valid.");

        var exempt = new HashSet<(string Field, string Value)>();
        using (var storedDoc = TryParse(stored))
        {
            if (storedDoc?.RootElement.ValueKind == JsonValueKind.Object)
            {
                CollectFields(storedDoc.RootElement, LayerStylesRootFields, "", exempt);
                // Stored labelConfig values are recorded with the labelConfig. prefix, so they
                // exempt only the nested field of the same name and not the root labelField.
                foreach (var property in storedDoc.RootElement.EnumerateObject())
                    if (NameIs(property, LabelConfigProperty) &&
                        property.Value.ValueKind == JsonValueKind.Object)
                        CollectFields(property.Value, LabelConfigFields, LabelConfigPrefix, exempt);
            }
        }

        CheckFields(doc.RootElement, LayerStylesRootFields, "", exempt,
            templateNoun: "Layer label template", invalidMessage: "Layer style is not valid.");
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (!NameIs(property, LabelConfigProperty)) continue;
            if (property.Value.ValueKind == JsonValueKind.Null) continue;
            if (property.Value.ValueKind != JsonValueKind.Object)
                throw new TorridorValidationException("Layer style is not valid.");
            CheckFields(property.Value, LabelConfigFields, LabelConfigPrefix, exempt,
                templateNoun: "Layer label template", invalidMessage: "Layer style is not valid.");
        }
    }

    private static JsonDocument? TryParse(string? value)
    {
        // Null or empty input yields null, so a missing stored value exempts nothing.
        if (string.IsNullOrEmpty(value)) return null;
        // Malformed JSON returns null instead of throwing, and each caller decides whether that is
        // an error.
        try { return JsonDocument.Parse(value); }
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; }
    }

    private static bool NameIs(JsonProperty prop, string name)
    {
        // An InvalidOperationException from the name comparison counts as no match.
        try { return prop.NameEquals(name); }
        catch (InvalidOperationException) { return false; }
    }

    private static void CheckFields(
        JsonElement obj, (string Name, FieldKind Kind)[] fields, string prefix,
        HashSet<(string Field, string Value)> exempt, string templateNoun, string invalidMessage)
    {
        // Every property is matched against every field name, so duplicate property names are each
        // checked.
        foreach (var property in obj.EnumerateObject())
            foreach (var (name, kind) in fields)
            {
                if (!NameIs(property, name)) continue;
                // Null fields are allowed, while numbers, objects and other non-string kinds are
                // rejected with the caller's message.
                if (property.Value.ValueKind == JsonValueKind.Null) continue;
                if (property.Value.ValueKind != JsonValueKind.String)
                    throw new TorridorValidationException(invalidMessage);
                string text;
                try { text = property.Value.GetString()!; }
                catch (InvalidOperationException) { throw new TorridorValidationException(invalidMessage); }
                var limit = kind == FieldKind.Template ? LabelTemplateMaxLength : LabelFontFaceMaxLength;
                // The lookup uses prefix plus name, for example labelConfig.fontFace, which
                // matches the keys built by CollectFields.
                if (text.Length > limit && !exempt.Contains((prefix + name, text)))
                    throw new TorridorValidationException(kind == FieldKind.Template
                        ? $"{templateNoun} must be {LabelTemplateMaxLength} characters or fewer."
                        : $"Label font name must be {LabelFontFaceMaxLength} characters or fewer.");
            }
    }

    private static void CollectFields(
        JsonElement obj, (string Name, FieldKind Kind)[] fields, string prefix,
        HashSet<(string Field, string Value)> exempt)
    {
        // Only string values are recorded. Nulls and other kinds add no exemption, and a failed
        // read is skipped silently.
        foreach (var property in obj.EnumerateObject())
            foreach (var (name, _) in fields)
                if (NameIs(property, name) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    try { exempt.Add((prefix + name, property.Value.GetString()!)); }
                    catch (InvalidOperationException) { }
                }
    }
}
