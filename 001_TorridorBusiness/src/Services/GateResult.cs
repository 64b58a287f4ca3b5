using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services;

/// <summary>
/// The seam between the gate and the DB-touching phases.
/// <para><see cref="Originals"/> keeps the rows as they arrived and <see cref="Merged"/> carries
/// the rows to persist. <see cref="ShapeGroups"/> carries the per-bundle verdict
/// (<see cref="ShapeGroupOutcome"/>).</para>
/// </summary>
public record GateResult(
    List<FeatureDetails> Originals,
    List<FeatureDetails> Merged)
{
    /// <summary>Per-bundle verdicts, keyed by group bundle id. Empty by default.</summary>
    public IReadOnlyDictionary<Guid, ShapeGroupOutcome> ShapeGroups { get; init; } =
        new Dictionary<Guid, ShapeGroupOutcome>();
}
