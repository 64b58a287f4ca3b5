using System.Collections.Generic;
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services;

/// <summary>Shares v1 DTO fix-ups across V1 JSON and translated .pez features.</summary>
public static class LegacyFeatureFields
{
    /// <summary>v1 <c>Notes</c> became <c>Description</c>. Only replace when description is empty.</summary>
    public static void MapV1(IEnumerable<FeatureDetails>? features)
    {
        if (features is null) return;
        foreach (var feature in features)
        {
            if (feature is null) continue;
            // Whitespace-only description counts as empty; Notes is cleared only when it was
            // moved.
            if (string.IsNullOrWhiteSpace(feature.Description) && !string.IsNullOrWhiteSpace(feature.Notes))
            {
                feature.Description = feature.Notes;
                feature.Notes = null;
            }
        }
    }
}
