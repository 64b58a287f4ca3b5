using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.Services;

/// <summary>One side of a criteria scope. <see cref="Name"/> is the picker / report
/// wording ("Block", "Perimeter").</summary>
public sealed record CriteriaSide(int Id, string Name);

/// <summary>The sides a criteria case defines, plus enough to ask "does this site/feature
/// criteria usage carry a side?". Kept apart from <see cref="ICriteriaDictionary"/>.</summary>
public sealed record SideScheme(string Code, IReadOnlyList<CriteriaSide> Sides)
{
    /// <summary>
    /// Builds a new list on every read, so callers looping over it should take it once.
    /// </summary>
    public IReadOnlyList<int> SideIds => Sides.Select(s => s.Id).ToList();

    /// <summary>true for a perimeter criteria (exactly one side).</summary>
    public bool IsPerimeter => Sides.Count == 1;

    /// <summary>
    /// A null side id never counts as carried, even on a scheme that has sides.
    /// </summary>
    public bool HasSide(int? sideId) => sideId is not null && Sides.Any(s => s.Id == sideId.Value);

    /// <summary>
    /// Returns null both for a null id and for an id this scheme does not define.
    /// </summary>
    public string? SideName(int? sideId) => Sides.FirstOrDefault(s => s.Id == sideId)?.Name;
}
