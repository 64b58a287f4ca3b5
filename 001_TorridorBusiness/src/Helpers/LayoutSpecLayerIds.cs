using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torridor.Business.Helpers;

/// <summary>
/// Rewrites layer ids embedded in a layout module's LayerSpec JSON. The spec
/// carries facility-layer ids (targetLayerId, cellLayerId, barricadeLayerId,
/// plus per-slot targetLayerId); an id that the map sends to a different live
/// target is pointed at that target.
/// </summary>
public static class LayoutSpecLayerIds
{
    public static string Remap(string spec, Func<Guid, Guid?> map)
    {
        // A null spec comes back as the empty string; a blank spec or a missing map comes back
        // unchanged.
        if (string.IsNullOrWhiteSpace(spec) || map == null) return spec ?? "";

        JsonNode? root;
        try { root = JsonNode.Parse(spec); }
        catch (JsonException) { return spec; }   // malformed spec: leave as authored

        // A valid JSON array or scalar is returned as the original text.
        if (root is not JsonObject obj) return spec;

        RemapProperty(obj, "targetLayerId", map);
        RemapProperty(obj, "cellLayerId", map);
        RemapProperty(obj, "barricadeLayerId", map);
        if (obj["slots"] is JsonArray slots)
            foreach (var node in slots)
                if (node is JsonObject slot) RemapProperty(slot, "targetLayerId", map);

        // Re-serialised even when no ids changed, so whitespace and formatting may differ from the
        // input.
        return obj.ToJsonString();
    }

    private static void RemapProperty(JsonObject obj, string name, Func<Guid, Guid?> map)
    {
        if (obj[name] is not JsonValue value) return;
        if (!value.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s)) return;
        // Values that are not GUIDs are left untouched.
        if (!Guid.TryParse(s, out var id)) return;
        var target = map(id);
        // A null or Guid.Empty result from the map keeps the original id.
        if (target is { } t && t != Guid.Empty)
            obj[name] = t.ToString();
    }
}
