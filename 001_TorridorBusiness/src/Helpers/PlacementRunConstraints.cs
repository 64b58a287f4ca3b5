using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.PlacementAnalysis;

namespace Torridor.Business.Helpers;

/// <summary>
/// Pins the EF↔SQL contract the placement-run read claim depends on: the DATABASE constraint names
/// of the opposite-feature placement foreign keys. The EF property chains are compiled into
/// <c>PlacementResultArchitecture</c> and proven by a compiled-graph test, so the only string that
/// can drift is the database-generated one — and <see cref="IsPlacementRunRace"/> reads it. Changing
/// either record's single self-reference FK changes one of these names: the architecture test
/// refuses until this contract is updated to match.
/// </summary>
public static class PlacementRunConstraints
{
    // === Torridor.Business: the database constraint names, and the race they make possible ===
    /// <summary>The database constraints behind the opposite face/feature/sited-explosives columns — together.</summary>
    private static readonly string[] OpposingForeignKeys =
    [
        "FK_PlacementCalculationResults_FeatureFaces_OpposingFaceId",
        "FK_PlacementCalculationResults_MapFeatures_OpposingFeatureId",
        "FK_PlacementCalculationResults_SitedExplosives_OpposingSitedEx~",
        "FK_PlacementFeatureRelationships_MapFeatures_OpposingFeatureId"];

    /// <summary>
    /// The one message for every arm of IsPlacementRunRace. The concurrency arm cannot tell a
    /// running analysis from a changed or deleted one, so the wording covers both.
    /// </summary>
    public const string RunInProgressMessage =
        "A placement analysis in this project is running, or was just changed or deleted by someone else. Try again shortly, or after the run finishes.";

    /// <summary>
    /// True only when a save failure is exactly the placement-run race — a commit holding NO analysis
    /// claim that the database still refuses, from either side:
    /// <list type="bullet">
    ///   <item><b>Insert lost a delete race:</b> the opposite's CURRENT result child, inserted last,
    ///         names a target a concurrent delete-of-the-last-run just purged → 23503 on the
    ///         unique FK constraint.</item>
    ///   <item><b>Delete lost an insert race:</b> a NEWER run landed on the opposite; purging only the
    ///         children this context loaded still refuses the artifact-set delete through the
    ///         back-reference RESTRICT FK → 23503 on <c>opposing_placement_set_id</c>.</item>
    ///   <item><b>Delete lost an edit race:</b> a concurrent edit rewrote the dependent analysis result
    ///         rows after the delete had loaded them → the bulk artifact-set delete's affected-row
    ///         count misses, so EF reports the STALE ROW as a concurrency failure.</item>
    /// </list>
    /// The 23503 arms match the database constraint name (pinned to the compiled FK by the
    /// architecture test and to the live schema by the migration-fidelity test) rather than the
    /// column name alone — a generic FK violation on an UNRELATED column, or one from the pre-claim
    /// opposite cascade, must not masquerade as the race and earn the wrong remediation. The
    /// concurrency arm carries no name of its own: the bulk-delete miss IS the race (any violation of
    /// the lock-wins contract presents as this same stale-row concurrency exception, there being no
    /// smaller exception surface) and the only deletes running this code hold the claim lock.
    /// </summary>
    public static bool IsPlacementRunRace(DbUpdateException ex)
    {
        // A concurrency failure counts only when a failing entry is one of the three placement
        // types. A stale row of any other entity returns false.
        if (ex is DbUpdateConcurrencyException)
            return ex.Entries.Any(e => e.Entity is PlacementCalculationResult or PlacementFeatureRelationship or PlacementAnalysisSet);
        // 23503 is foreign_key_violation. ConstraintName is read by reflection, so this layer
        // needs no reference to the provider's exception type; a missing or null name returns
        // false. Contains matches exactly. The truncated name ending in "~" is 63 characters,
        // PostgreSQL's identifier limit, and must be kept as truncated.
        return ex.InnerException is DbException { SqlState: "23503" } db
            && db.GetType().GetProperty("ConstraintName")?.GetValue(db) is string constraintName
            && OpposingForeignKeys.Contains(constraintName);
    }
}
