using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.Services;

namespace Torridor.Business.Analysis.Helpers
{
    /// <summary>
    /// Pre-loaded snapshot of a project's operating lines, relationship matrix, feature-line
    /// memberships, and criteria list. Constructed by
    /// <see cref="RelationshipMatrixHelper.LoadMatrixAsync"/> and consumed synchronously per pair.
    /// </summary>
    public class MatrixContext
    {
        /// <summary>Gets operating-line priority by line id.</summary>
        public Dictionary<Guid, int> LinePriority { get; init; } = new();

        /// <summary>
        /// Gets the symmetric relationship matrix. Key: (lowLineId, highLineId, criteria).
        /// The low/high ordering is the caller's responsibility (use
        /// <see cref="RelationshipMatrixHelper.LookupRelationshipCode"/> for general lookups).
        /// </summary>
        public Dictionary<(Guid lowId, Guid highId, string criteria), string> Matrix { get; init; }
            = new();

        /// <summary>Gets segment GUID to ordered operating-line ids (best priority first).</summary>
        public Dictionary<Guid, List<Guid>> FeatureToLines { get; init; } = new();

        /// <summary>Gets criteria names for the project, ordered by index.</summary>
        public List<string> CriteriaList { get; init; } = new();
    }

    /// <summary>
    /// Stateless helper for Operating Lines matrix evaluation. Used by the placement and
    /// standard analyzers in place of per-pair repository lookups.
    /// </summary>
    public static class RelationshipMatrixHelper
    {
        /// <summary>
        /// Loads operating lines, cells, feature memberships, and project criteria in four
        /// batch queries and returns a sync-friendly snapshot.
        /// </summary>
        /// <param name="repo">Project-scoped repository.</param>
        /// <param name="projectId">Project owning the matrix.</param>
        /// <param name="ct">Cancellation token observed by every awaited query.</param>
        /// <returns>A populated <see cref="MatrixContext"/>.</returns>
        public static async Task<MatrixContext> LoadMatrixAsync(
            Services.ITorridorRepository repo,
            Guid projectId,
            CancellationToken ct = default)
        {
            if (repo == null) {
                throw new ArgumentNullException(nameof(repo));
            }

            // Query 1: operating lines
            var operatingLines = await repo
                .Get<OperatingLine>()
                .Where(l => l.ProjectId == projectId)
                .OrderBy(l => l.Priority)
                .ToListAsync(ct);

            // Built from the lines already loaded, so features ordered below and Resolve share one
            // priority source.
            var linePriority = BuildLinePriority(operatingLines);

            // Query 2: cells belonging to this project's lines (both endpoints)
            var lineIds = operatingLines.Select(l => l.Id).ToHashSet();
            // Both endpoints must belong to this project's lines, which keeps cells that point to
            // another project's line out of the matrix.
            var cells = await repo
                .Get<OperatingLineCell>()
                .Where(c => lineIds.Contains(c.FromOperatingLineId)
                         && lineIds.Contains(c.ToOperatingLineId))
                .ToListAsync(ct);

            // Cells are keyed low-first by Guid, matching how LookupRelationshipCode normalises
            // the pair.
            var matrix = BuildRelationshipMatrix(cells);

            // Query 3: feature-line memberships
            var featureLines = await repo
                .Get<FeatureOperatingLine>()
                .Where(a => a.ProjectId == projectId)
                .ToListAsync(ct);

            // Each feature's lines are sorted best priority first, and a line missing from the
            // priority map sorts last through int.MaxValue. Resolve relies on this order when it
            // takes the first line of each side.
            var featureToLines = featureLines
                .GroupBy(a => a.FeatureId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(a => a.OperatingLineId)
                          .OrderBy(id => linePriority.TryGetValue(id, out var p) ? p : int.MaxValue)
                          .ToList());

            // Query 4: criteria list
            var criteriaList = await repo
                .Get<ProjectCriteria>()
                .Where(c => c.HostProjectId == projectId)
                .OrderBy(c => c.Index)
                .Select(c => c.Criteria)
                .ToListAsync(ct);

            return new MatrixContext {
                LinePriority = linePriority,
                Matrix = matrix,
                FeatureToLines = featureToLines,
                CriteriaList = criteriaList
            };
        }

        /// <summary>Builds the line-priority lookup from an already-loaded list of lines.</summary>
        /// <param name="lines">Operating-line collection.</param>
        /// <returns>Priority dictionary keyed by line id.</returns>
        public static Dictionary<Guid, int> BuildLinePriority(IEnumerable<OperatingLine> lines)
        {
            if (lines == null) {
                throw new ArgumentNullException(nameof(lines));
            }

            // ToDictionary throws if two lines share an id.
            return lines.ToDictionary(l => l.Id, l => l.Priority);
        }

        /// <summary>
        /// Builds the flat matrix dictionary from cell rows. The key is normalised low-first by
        /// <see cref="Guid.CompareTo"/>; callers should use <see cref="LookupRelationshipCode"/>
        /// which normalises the pair automatically.
        /// </summary>
        /// <param name="cells">Relationship matrix cells.</param>
        /// <returns>Flat dictionary keyed by (lowLineId, highLineId, criteria).</returns>
        public static Dictionary<(Guid, Guid, string), string> BuildRelationshipMatrix(
            IEnumerable<OperatingLineCell> cells)
        {
            if (cells == null) {
                throw new ArgumentNullException(nameof(cells));
            }

            var result = new Dictionary<(Guid, Guid, string), string>();
            foreach (var c in cells) {
                // A later cell with the same normalised (low, high, criteria) key overwrites an
                // earlier one, so duplicate rows keep the last value read.
                result[PairKey(c.FromOperatingLineId, c.ToOperatingLineId, c.Criteria)] = c.Value;
            }
            return result;
        }

        /// <summary>
        /// Looks up the relationship code for an unordered line pair under a given criteria.
        /// Normalises pair ordering by <see cref="Guid.CompareTo"/>.
        /// </summary>
        /// <param name="matrix">Flat matrix from <see cref="BuildRelationshipMatrix"/>.</param>
        /// <param name="fromId">First operating line id.</param>
        /// <param name="toId">Second operating line id (order is irrelevant).</param>
        /// <param name="criteria">Criteria name.</param>
        /// <returns>Relationship code, or <c>null</c> if the pair has no filled cell.</returns>
        public static string? LookupRelationshipCode(
            Dictionary<(Guid, Guid, string), string> matrix,
            Guid fromId,
            Guid toId,
            string criteria)
        {
            if (matrix == null) {
                throw new ArgumentNullException(nameof(matrix));
            }

            return matrix.TryGetValue(PairKey(fromId, toId, criteria), out var code) ? code : null;
        }

        // Ordering by Guid.CompareTo makes (a, b) and (b, a) map to the same key; equal ids give
        // (a, a, criteria).
        private static (Guid, Guid, string) PairKey(Guid fromId, Guid toId, string criteria)
            => fromId.CompareTo(toId) <= 0 ? (fromId, toId, criteria) : (toId, fromId, criteria);

        /// <summary>
        /// Resolves the winning <c>(pairLineId, other, kind)</c> tuple for two sets of segment
        /// lines. Intersection takes precedence; otherwise the first (best-priority) line of
        /// each side is used.
        /// </summary>
        /// <param name="pesLines">Operating-line ids for the PES segment.</param>
        /// <param name="esLines">Operating-line ids for the ES segment.</param>
        /// <param name="linePriority">Priority used for intersection tie-breaking.</param>
        /// <returns>Winning pair and conflict kind.</returns>
        public static (Guid pairLineId, Guid otherLineId, ConflictKind kind) Resolve(
            List<Guid> pesLines,
            List<Guid> esLines,
            Dictionary<Guid, int> linePriority)
        {
            if (pesLines == null) {
                throw new ArgumentNullException(nameof(pesLines));
            }

            if (esLines == null) {
                throw new ArgumentNullException(nameof(esLines));
            }

            if (linePriority == null) {
                throw new ArgumentNullException(nameof(linePriority));
            }

            var intersection = pesLines.Intersect(esLines).ToList();

            // A line shared by both sides wins over any cross pair, and both returned ids are that
            // line, so the lookup uses the line's diagonal cell.
            if (intersection.Count > 0) {
                // Use the priority to tie-break when multiple lines are shared
                var best = intersection
                    .OrderBy(id => linePriority.TryGetValue(id, out var p) ? p : int.MaxValue)
                    .First();
                // The result is None only when each side has exactly one line; any extra line on
                // either side makes it Multiple, even though the shared line was still chosen.
                var kind = (pesLines.Count <= 1 && esLines.Count <= 1)
                    ? ConflictKind.None
                    : ConflictKind.BestSharedLine;
                return (best, best, kind);
            }

            // No shared line: take the first line of each side
            var crossKind = (pesLines.Count > 1 || esLines.Count > 1)
                ? ConflictKind.TopOfEachAmbiguous
                : ConflictKind.None;

            // Indexing [0] needs both lists to be non-empty; the context overload checks this
            // before it gets here. The first entry is the best-priority line only because
            // LoadMatrixAsync sorted the lists.
            return (pesLines[0], esLines[0], crossKind);
        }

        /// <summary>
        /// Combined helper used by both analyzers: resolves two features to operating lines,
        /// applies conflict resolution, and returns the relationship code — or <c>null</c> if
        /// either feature has no line memberships or the matrix cell is empty.
        /// </summary>
        /// <param name="ctx">Preloaded matrix context.</param>
        /// <param name="pesFeatureId">PES segment id.</param>
        /// <param name="esFeatureId">ES segment id.</param>
        /// <param name="criteria">Criteria name.</param>
        /// <returns>Relationship code, or <c>null</c> when resolution fails.</returns>
        public static string? Resolve(
            MatrixContext ctx,
            Guid pesFeatureId,
            Guid esFeatureId,
            string criteria)
        {
            if (ctx == null) {
                throw new ArgumentNullException(nameof(ctx));
            }

            // A feature with no operating-line membership has no rule, so null is returned before
            // conflict resolution, which would fail on an empty list.
            if (!ctx.FeatureToLines.TryGetValue(pesFeatureId, out var pesLines) || pesLines.Count == 0) {
                return null;
            }

            if (!ctx.FeatureToLines.TryGetValue(esFeatureId, out var esLines) || esLines.Count == 0) {
                return null;
            }

            var (pairLineId, otherLineId, kind) = Resolve(pesLines, esLines, ctx.LinePriority);
            // Conflict kind is dropped here, so callers of this overload cannot tell None from
            // Multiple or Unshared.
            return LookupRelationshipCode(ctx.Matrix, pairLineId, otherLineId, criteria);
        }
    }
}
