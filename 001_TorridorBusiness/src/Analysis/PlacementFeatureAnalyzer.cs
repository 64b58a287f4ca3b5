/*
 * Runs explosive-siting calculations between one placement feature and the facility-shape features
 * of its project, sends them in batches to an external engine through PufferfishClient, and stores
 * each returned value as a PlacementCalculationResult row. AnalyzeAsync loads the analysis set,
 * deletes its old rows, stamps it fresh, and builds forward and reverse Calculation requests. Each
 * request gets a fresh calc id whose CalcKey records its faces, feature and explosive, so
 * MapResults can turn engine responses back into rows, and BuildArc turns each distance value into
 * an arc geometry. GetCalculationDetailsAsync rebuilds one stored row's request through
 * BuildSingleCalculation, which mirrors the batch loop's argument building, and resends it to
 * fetch trace paths. Staleness of the set is written by SQL at the start of a run, after a
 * successful run and after a failure.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetTopologySuite.Geometries;
using Torridor.Business.Analysis.Helpers;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Criteria;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.Process.Statistics;
using Torridor.Business.Services;
using Torridor.Common.Units;

namespace Torridor.Business.Analysis;

/// <summary>
/// Collaborators are injected once through the constructor and kept in private properties; the
/// analyzer holds no per-run state between calls apart from gFactory.
/// </summary>
public class PlacementFeatureAnalyzer : IPlacementFeatureAnalyzer, IDisposable
{
    /// <summary>
    /// A default GeometryFactory created in the constructor and shared by every arc that BuildArc
    /// produces for this instance.
    /// </summary>
    GeometryFactory gFactory;
    /// <summary>
    /// Relationship name used, together with opposing feature, criteria and direction, to find the
    /// related code sent to the engine; when no relationship matches,
    /// PufferfishConstants.DefaultUnrelatedCode is sent instead.
    /// </summary>
    private const string RelationshipName = "R";

    private ITorridorRepository repo { get; set; }
    private IBulkInsert BulkInserter { get; set; }
    private PufferfishClient Pufferfish { get; set; }
    private AnalysisOptions AnalysisOptions { get; set; }
    private ILogger<PlacementFeatureAnalyzer> Logger { get; set; }
    private IProcessStats ProcessStats { get; set; }
    private ICriteriaDictionary CriteriaDictionary { get; set; }

    public PlacementFeatureAnalyzer(ITorridorRepository repo, IBulkInsert bulkInserter, PufferfishClient pufferfish,
        IOptionsMonitor<AnalysisOptions> analysisOptions, ILogger<PlacementFeatureAnalyzer> logger,
        IProcessStats processStats, ICriteriaDictionary criteriaDictionary)
    {
        this.repo = repo;
        this.BulkInserter = bulkInserter;
        this.Pufferfish = pufferfish;
        // Options are read once through CurrentValue, so a later change to the monitored options
        // doesn't reach an existing instance's BatchInsertSize.
        this.AnalysisOptions = analysisOptions.CurrentValue;
        this.Logger = logger;
        this.ProcessStats = processStats;
        this.CriteriaDictionary = criteriaDictionary;
        gFactory = new GeometryFactory();
    }

    /// <summary>
    /// Only drops the references; none of the injected collaborators is disposed here, and calling
    /// a method on this instance afterwards finds null collaborators.
    /// </summary>
    public void Dispose()
    {
        repo = null; BulkInserter = null; Pufferfish = null;
        AnalysisOptions = null; Logger = null; ProcessStats = null; CriteriaDictionary = null; gFactory = null;
    }

    /// <summary>
    /// Runs the placement analysis identified by placementAnalysisSetId: forward calculations of the
    /// placement's explosives against every analyzable face of the project's other features, plus
    /// reverse calculations of those features' explosives against the placement's usable faces.
    /// Returns the set's EndDate (UTC) on success; null if the set wasn't found, or on failure.
    /// <para>
    /// Known limitation: if the run fails after the previous result rows were cleared, those rows are
    /// not restored — the failure path marks the placement's stored results stale instead of silently
    /// leaving empty results behind.
    /// </para>
    /// </summary>
    public async Task<DateTime?> AnalyzeAsync(Guid placementAnalysisSetId, Guid projectId, List<string> criteria,
        IProgress<(int processed, int total)> progress = null, CancellationToken ct = default)
    {
        // Becomes true only after the delete has completed; the catch block reads it so a failure
        // before deletion leaves the old rows and the stale flag untouched.
        var resultsCleared = false;
        try
        {
            // The includes load the whole placement graph (cats, attributes, explosives with their
            // attributes, faces, relationships) plus the host project for defaults; everything
            // below reads these collections in memory.
            var set = await repo.Get<PlacementAnalysisSet>(
                    "PlacementFeature.Cats", "PlacementFeature.Attributes", "PlacementFeature.Explosives.Attributes",
                    "PlacementFeature.Faces", "PlacementFeature.OperatingLineAssignments", "PlacementFeature.Relationships",
                    "HostProject")
                .FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId, ct);

            // Both throws land in the catch below, so the caller gets null rather than an
            // exception, and nothing is marked stale because no rows were cleared yet.
            if (set == null) throw new InvalidOperationException($"PlacementAnalysisSet {placementAnalysisSetId} not found.");
            if (set.PlacementFeature == null) throw new InvalidOperationException($"PlacementAnalysisSet {placementAnalysisSetId} has no placement feature.");

            // Clear previous results for this placement
            await repo.DeleteFromQuery<PlacementCalculationResult>(r => r.PlacementAnalysisSetId == placementAnalysisSetId);
            resultsCleared = true;

            // Mark the set fresh and stamp it with the project's latest analysis edit (or now, if there is none).
            await repo.ExecuteSql(@"update ""PlacementAnalysisSets"" set ""IsStale"" = false, ""LastProjectEditTimestamp"" = coalesce(
                        (select max(coalesce(f.""AnalysisEditTimestamp"", f.""EditTimestamp"")) from ""MapFeatures"" f where f.""HostProjectId"" = {1}),
                        {2}) where ""Id"" = {0}", placementAnalysisSetId, projectId, DateTime.UtcNow);

            // Missing collections become empty lists, so a placement with no faces or no
            // explosives yields zero forward calculations instead of a null dereference.
            var placement = set.PlacementFeature;
            var placementFaces = placement.Faces ?? new List<PlacementFeatureFace>();
            var explosives = placement.Explosives ?? new List<PlacementSitedExplosive>();
            var relationships = placement.Relationships ?? new List<PlacementFeatureRelationship>();
            var placementCats = placement.Cats ?? new List<PlacementFeatureCat>();
            var placementAttrs = placement.Attributes ?? new List<PlacementFeatureAttribute>();

            // Opposing features = every facility shape in the project
            if (criteria == null || criteria.Count == 0)
                criteria = await repo.Get<ProjectCriteria>().Where(c => c.HostProjectId == projectId).OrderBy(c => c.Index).Select(c => c.Criteria).ToListAsync(ct);
            // When the caller passes no criteria, the project's ProjectCriteria rows in Index
            // order are used; if that is also empty, the loop below builds nothing and the
            // zero-calculation warning is logged.
            var criteriaList = criteria;
            // Only features of this project on a FacilityShapes layer count as opposing features;
            // faces, cats, attributes and explosives are included because both directions read
            // them.
            var opposingFeatures = await repo.Get<Torridor.Business.DomainEntities.Facilities.MapFeature>("Faces", "Cats", "Attributes", "Explosives.Attributes", "Layer")
                .Where(f => f.HostProjectId == projectId && f.Layer.LayerType == MapLayerType.FacilityShapes).ToListAsync(ct);
            // Analyzable face ids per opposing feature, computed once
            var analyzableOppFaceIds = opposingFeatures.ToDictionary(f => f.Id, f => FaceApplicability.AnalyzableFaceIds(f.Faces, f.Cats, CriteriaDictionary));

            // A face with no usable analysis side can't send or receive anything; warn once instead of
            // silently dropping it from each criteria's forward and reverse loops.
            var skippedOpposingFaceCount = opposingFeatures.Sum(f =>
                FaceApplicability.ActiveFaceIds(f.Faces, f.Cats, CriteriaDictionary).Count(id => !analyzableOppFaceIds[f.Id].Contains(id)));
            // The count is active faces not in the analyzable set, summed over features; a feature
            // with 4 active faces of which 3 are analyzable adds 1.
            if (skippedOpposingFaceCount > 0)
            {
                Logger.LogWarning("Placement analysis {PlacementAnalysisSetId} (project {ProjectId}): {Count} opposing face(s) without a usable analysis side were skipped.",
                    placementAnalysisSetId, projectId, skippedOpposingFaceCount);
            }

            // One defaults value, from the host project or AnalysisDefault.None, goes into every
            // calculation of this run.
            var projectDefaults = set.HostProject?.AnalysisDefaultValues ?? AnalysisDefault.None;

            // Build the engine request. For each criteria:
            //  - forward: each placement explosive at each usable placement face against every analyzable face of every other feature;
            //  - reverse: each other feature's explosives at its analyzable faces against every usable placement face.
            var calcKeys = new Dictionary<string, CalcKey>();
            // Every request of the run, for all criteria and both directions, collected here and
            // sent later in fixed-size slices.
            var calculations = new List<Calculation>();
            // Per criteria, forward adds usable placement faces × analyzable opposing faces ×
            // placement explosives calcs; 2 faces against 3 faces with 4 explosives gives 2 × 3 ×
            // 4 = 24 forward calcs.
            foreach (var crit in criteriaList)
            {
                // Only the first cat for the criteria becomes the PES type code; with none, an
                // empty string is sent.
                var pesCatCode = placementCats.Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty;
                var pesAttributes = placementAttrs.Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList();
                var placementExplosives = explosives.Where(e => e.Criteria == crit).ToList();
                // The side scheme depends on the criteria and the placement's cat code, and each
                // placement face's segment is checked against it just below.
                var placementScheme = CriteriaDictionary.SideScheme(crit, pesCatCode);
                var placementFacesForCrit = placementFaces.Where(f => f.Criteria == crit).ToList();
                // Faces rejected here are removed from placementFacesForCrit, which also supplies
                // the ES faces of the reverse loop, so such a face takes part in neither direction
                // for this criteria.
                var unusableFaces = placementFacesForCrit.Where(f => !FaceApplicability.CanSend(FaceApplicability.CheckSide(f.Segment, placementScheme))).ToList();
                if (unusableFaces.Count > 0)
                {
                    Logger.LogWarning("Placement feature {PlacementFeatureId}, criteria {Criteria}: {Count} face(s) without a usable analysis side were skipped.",
                        placement.Id, crit, unusableFaces.Count);
                    placementFacesForCrit = placementFacesForCrit.Except(unusableFaces).ToList();
                }

                // A cat the criteria dictionary doesn't recognize can't be decided in advance;
                // forward analysis runs and the engine decides.
                var placementVerdict = CriteriaDictionary.EvaluatePes(crit, placementCats.Where(c => c.Criteria == crit).Select(c => c.Cat));
                // These two branches only log; the actual gate for forward analysis is the
                // condition further down.
                if (placementExplosives.Count > 0 && placementVerdict == PesVerdict.NotPes)
                {
                    Logger.LogDebug("Placement feature {PlacementFeatureId} is not a PES under criteria {Criteria} but has {Count} explosives sited there; forward analysis skipped for that criteria.",
                        placement.Id, crit, placementExplosives.Count);
                }
                else if (placementExplosives.Count > 0 && placementVerdict == PesVerdict.UnknownCat)
                {
                    Logger.LogDebug("Placement feature {PlacementFeatureId} has no cat for criteria {Criteria} that the criteria dictionary recognizes; forward analysis runs and the engine decides.",
                        placement.Id, crit);
                }

                // Forward runs when the placement has explosives for this criteria and the verdict
                // is anything but NotPes, so UnknownCat proceeds like a recognized PES.
                if (placementExplosives.Count > 0 && placementVerdict != PesVerdict.NotPes)
                {
                    foreach (var placementFace in placementFacesForCrit)
                    {
                        foreach (var oppFeature in opposingFeatures)
                        {
                            // The match needs opposing feature, criteria, name and the Forward
                            // direction; FirstOrDefault with a default argument returns
                            // DefaultUnrelatedCode when nothing matches.
                            var relatedCode = relationships.Where(r => r.OpposingFeatureId == oppFeature.Id && r.Criteria == crit && r.Name == RelationshipName && r.Direction == PlacementCalculationDirection.Forward)
                                .Select(r => r.Value).FirstOrDefault(PufferfishConstants.DefaultUnrelatedCode);
                            // The override is the first "B" relationship with null or empty
                            // criteria for this opposing feature, so one value applies to every
                            // criteria and both directions.
                            var barricadedOverride = relationships.FirstOrDefault(r => r.OpposingFeatureId == oppFeature.Id && string.IsNullOrEmpty(r.Criteria) && r.Name == "B");

                            // Only faces of this criteria that are in the precomputed analyzable
                            // set; a feature with none contributes no forward calcs.
                            var analyzableOppFaces = (oppFeature.Faces ?? new List<FeatureFace>()).Where(f => f.Criteria == crit && analyzableOppFaceIds[oppFeature.Id].Contains(f.Id)).ToList();
                            var oppCatCode = oppFeature.Cats.Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty;
                            var oppAttributes = oppFeature.Attributes.Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList();
                            foreach (var oppFace in analyzableOppFaces)
                            {
                                // Barricading depends only on the face pair, so it is resolved
                                // once before the explosive loop.
                                var barricaded = ResolveBarricaded(placementFace.Barricaded, oppFace.Barricaded, barricadedOverride);
                                // One calc per explosive, each carrying a single ExplosiveSpec, so
                                // every engine result can be tied to exactly one explosive through
                                // its CalcKey.
                                foreach (var explosive in placementExplosives)
                                {
                                    // Weights are the explosive's attributes as (name, value)
                                    // pairs; an explosive without attributes sends an empty list.
                                    var spec = new ExplosiveSpec
                                    {
                                        Name = explosive.Name,
                                        ClientId = explosive.Id.ToString(),
                                        Weights = (explosive.Attributes ?? new List<PlacementExplosiveAttribute>())
                                            .Select(a => (a.Name, a.Value)).ToList()
                                    };
                                    var calcId = Guid.NewGuid().ToString();
                                    // Forward keys carry the placement explosive and leave
                                    // OpposingSitedExplosiveId null; BuildSingleCalculation relies
                                    // on that split to find the explosive again from a stored row.
                                    calcKeys[calcId] = new CalcKey
                                    {
                                        PlacementFaceId = placementFace.Id,
                                        OpposingFaceId = oppFace.Id,
                                        OpposingFeatureId = oppFeature.Id,
                                        SitedExplosiveId = explosive.Id,
                                        OpposingSitedExplosiveId = null,
                                        Criteria = crit,
                                        Direction = PlacementCalculationDirection.Forward
                                    };
                                    // In forward calcs the placement is the PES and the opposing
                                    // feature the ES; a face with no segment is sent as segment 0.
                                    calculations.Add(CalculationPayloadBuilder.Build(calcId, 0f, new[] {
                                        new BuildPesEsArgs {
                                            Criteria = crit,
                                            RelatedCode = relatedCode,
                                            DefaultValues = projectDefaults,
                                            IsBarricaded = barricaded,
                                            PesTypeCode = pesCatCode,
                                            PesSegment = placementFace.Segment ?? 0,
                                            PesAttributes = pesAttributes,
                                            EsTypeCode = oppCatCode,
                                            EsSegment = oppFace.Segment ?? 0,
                                            EsAttributes = oppAttributes,
                                            Explosives = new List<ExplosiveSpec> { spec }
                                        }
                                    }));
                                }
                            }
                        }
                    }
                }

                // Reverse: each opposing feature's explosives at its analyzable faces against every usable placement face
                var skippedForVerdict = 0;
                // Reverse analysis runs whether or not forward did; it needs only opposing
                // explosives for this criteria and usable placement faces.
                foreach (var oppFeature in opposingFeatures)
                {
                    var oppExplosives = (oppFeature.Explosives ?? new List<SitedExplosive>()).Where(e => e.Criteria == crit).ToList();
                    // Features without explosives for this criteria are skipped before the verdict
                    // check, so they don't count toward skippedForVerdict.
                    if (oppExplosives.Count == 0) continue;
                    // Opposing features whose type is not a PES under this criteria are skipped for reverse analysis.
                    var oppCatCodesForCrit = (oppFeature.Cats ?? new List<FeatureCat>()).Where(c => c.Criteria == crit).Select(c => c.Cat);
                    // Only a NotPes verdict skips the feature; UnknownCat proceeds, matching the
                    // forward rule.
                    if (CriteriaDictionary.EvaluatePes(crit, oppCatCodesForCrit) == PesVerdict.NotPes) { skippedForVerdict++; continue; }
                    // Reverse also requires a PesSearchZoneShape on the opposing face, which the
                    // forward loop doesn't check, so reverse can use fewer of a feature's faces
                    // than forward.
                    var oppFaces = (oppFeature.Faces ?? new List<FeatureFace>()).Where(f => f.Criteria == crit && f.PesSearchZoneShape is not null && analyzableOppFaceIds[oppFeature.Id].Contains(f.Id)).ToList();
                    if (oppFaces.Count == 0) continue;
                    // Looked up with the Reverse direction, so the same feature pair can carry
                    // different related codes in each direction.
                    var relatedCode = relationships.Where(r => r.OpposingFeatureId == oppFeature.Id && r.Criteria == crit && r.Name == RelationshipName && r.Direction == PlacementCalculationDirection.Reverse)
                        .Select(r => r.Value).FirstOrDefault(PufferfishConstants.DefaultUnrelatedCode);
                    var barricadedOverride = relationships.FirstOrDefault(r => r.OpposingFeatureId == oppFeature.Id && string.IsNullOrEmpty(r.Criteria) && r.Name == "B");
                    var oppCatCode = oppFeature.Cats.Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty;
                    var oppAttributes = oppFeature.Attributes.Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList();
                    foreach (var oppFace in oppFaces)
                    {
                        foreach (var sitedFace in placementFacesForCrit)
                        {
                            // The opposing face is passed as the PES face here; ResolveBarricaded
                            // ORs both flags, so the swap doesn't change the result.
                            var barricaded = ResolveBarricaded(oppFace.Barricaded, sitedFace.Barricaded, barricadedOverride);
                            foreach (var oppExplosive in oppExplosives)
                            {
                                var spec = new ExplosiveSpec
                                {
                                    Name = oppExplosive.Name,
                                    ClientId = oppExplosive.Id.ToString(),
                                    Weights = (oppExplosive.Attributes ?? new List<ExplosiveAttribute>())
                                        .Select(a => (a.Name, a.Value)).ToList()
                                };
                                var calcId = Guid.NewGuid().ToString();
                                // Reverse keys carry the opposing explosive and leave
                                // SitedExplosiveId null.
                                calcKeys[calcId] = new CalcKey
                                {
                                    PlacementFaceId = sitedFace.Id,
                                    OpposingFaceId = oppFace.Id,
                                    OpposingFeatureId = oppFeature.Id,
                                    SitedExplosiveId = null,
                                    OpposingSitedExplosiveId = oppExplosive.Id,
                                    Criteria = crit,
                                    Direction = PlacementCalculationDirection.Reverse
                                };
                                // Roles are swapped from forward: the opposing feature's cat and
                                // attributes describe the PES and the placement's describe the ES.
                                calculations.Add(CalculationPayloadBuilder.Build(calcId, 0f, new[] {
                                    new BuildPesEsArgs {
                                        Criteria = crit,
                                        RelatedCode = relatedCode,
                                        DefaultValues = projectDefaults,
                                        IsBarricaded = barricaded,
                                        PesTypeCode = oppCatCode,
                                        PesSegment = oppFace.Segment ?? 0,
                                        PesAttributes = oppAttributes,
                                        EsTypeCode = placementCats.Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty,
                                        EsSegment = sitedFace.Segment ?? 0,
                                        EsAttributes = placementAttrs.Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList(),
                                        Explosives = new List<ExplosiveSpec> { spec }
                                    }
                                }));
                            }
                        }
                    }
                }
                // Logged once per criteria rather than once per skipped feature.
                if (skippedForVerdict > 0)
                {
                    Logger.LogDebug("Placement {PlacementFeatureId}, criteria {Criteria}: {Count} opposing feature(s) with explosives skipped for reverse analysis because their type is not a PES type under that criteria.",
                        placement.Id, crit, skippedForVerdict);
                }
            }

            // Lookups for MapResults; faces are grouped by id and the first kept, so a face id
            // appearing twice doesn't make ToDictionary throw.
            var oppFeatureById = opposingFeatures.ToDictionary(f => f.Id);
            var oppFaceById = opposingFeatures.SelectMany(f => f.Faces ?? new List<FeatureFace>())
                .GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());

            var completedCalcs = 0;
            var writtenRows = 0;
            var totalCalcs = calculations.Count;
            // Engine requests carry at most 500 calcs, independent of
            // AnalysisOptions.BatchInsertSize used for the database insert; 1,234 calcs go out as
            // 500, 500 and 234.
            var batchSize = 500;
            if (totalCalcs == 0)
            {
                Logger.LogWarning("Placement analysis {PlacementAnalysisSetId} (project {ProjectId}): no calculations were produced for {CriteriaCount} criteria (no direction was eligible for any opposing feature).",
                    placementAnalysisSetId, projectId, criteriaList.Count);
            }

            // The initial report is sent even when the total is 0, so a caller always gets at
            // least one progress update.
            progress?.Report((0, totalCalcs));
            if (calculations.Count > 0)
            {
                for (int start = 0; start < calculations.Count; start += batchSize)
                {
                    // Cancellation is checked between batches; rows inserted by earlier batches
                    // stay, and the exception reaches the catch, which returns null and marks the
                    // set stale.
                    ct.ThrowIfCancellationRequested();
                    var batch = calculations.Skip(start).Take(batchSize).ToList();
                    var calcResults = await Pufferfish.CalculateMassAsync(batch, ct);
                    // ToArray runs the lazy mapping once, so the length checks and the insert see
                    // the same rows with one shared timestamp.
                    var results = MapResults(calcResults, calcKeys, oppFeatureById, oppFaceById, set, projectId).ToArray();
                    if (results.Length > 0)
                        BulkInserter.BulkInsert(results, AnalysisOptions.BatchInsertSize, "PlacementCalculationResults",
                            nameof(PlacementCalculationResult.Id), nameof(PlacementCalculationResult.PlacementAnalysisSetId),
                            nameof(PlacementCalculationResult.PlacementFaceId), nameof(PlacementCalculationResult.OpposingFaceId),
                            nameof(PlacementCalculationResult.OpposingFeatureId), nameof(PlacementCalculationResult.ProjectId),
                            nameof(PlacementCalculationResult.SitedExplosiveId), nameof(PlacementCalculationResult.OpposingSitedExplosiveId),
                            nameof(PlacementCalculationResult.Direction), nameof(PlacementCalculationResult.Criteria),
                            nameof(PlacementCalculationResult.Name), nameof(PlacementCalculationResult.Value), nameof(PlacementCalculationResult.Units),
                            nameof(PlacementCalculationResult.ExposureType), nameof(PlacementCalculationResult.GoverningCriteria), nameof(PlacementCalculationResult.CriteriaVersion), nameof(PlacementCalculationResult.Shape),
                            nameof(PlacementCalculationResult.DimensionLine), nameof(PlacementCalculationResult.DimensionLinePosition),
                            nameof(PlacementCalculationResult.DimensionText), nameof(PlacementCalculationResult.DimensionTextPosition),
                            nameof(PlacementCalculationResult.Selected), nameof(PlacementCalculationResult.AnalysisTimestamp));
                    // Progress counts calcs sent, not rows written; one calc can give zero or many
                    // result rows.
                    completedCalcs += batch.Count;
                    writtenRows += results.Length;
                    progress?.Report((completedCalcs, totalCalcs));
                }

                // Reached when calcs were sent but every result was dropped by MapResults' filters
                // or lookups.
                if (writtenRows == 0)
                {
                    Logger.LogWarning("Placement analysis {PlacementAnalysisSetId} (project {ProjectId}): {Calcs} calculations were sent but none produced a result row; check the engine's response for rejected inputs.",
                        placementAnalysisSetId, projectId, totalCalcs);
                }
            }

            // EndDate and Status are written through SaveChangesAsync on the loaded set, and this
            // EndDate is the value returned.
            set.EndDate = DateTime.UtcNow;
            set.Status = AnalysisSet.AnalysisStatus.Succeeded;
            await repo.SaveChangesAsync();

            // Flag the set stale if a feature of the project was edited after the stamp taken at the start of the run.
            await repo.ExecuteSql(@"update ""PlacementAnalysisSets"" set ""IsStale"" = true where ""Id"" = {0} and ""LastProjectEditTimestamp"" <
                        (select max(coalesce(f.""AnalysisEditTimestamp"", f.""EditTimestamp"")) from ""MapFeatures"" f where f.""HostProjectId"" = {1})", placementAnalysisSetId, projectId);
            // The update just before compares the stamp from the start of the run with the latest
            // feature edit, so an edit during the run flags the set stale even though success is
            // still returned.
            return set.EndDate;
        }
        catch (Exception ex)
        {
            // Every failure above ends here, including not-found sets, engine errors and
            // cancellation, and the method returns null.
            Logger.LogError(ex, "Placement analysis {0} failed.", placementAnalysisSetId);
            // Only a run that already deleted the old rows marks the set stale; before that point
            // the stored results are still intact.
            if (resultsCleared)
            {
                // The inner catch keeps a failed stale update from escaping, so the method still
                // returns null.
                try
                {
                    await repo.ExecuteSql(@"update ""PlacementAnalysisSets"" set ""IsStale"" = true where ""Id"" = {0}",
                        placementAnalysisSetId);
                }
                catch (Exception markEx)
                {
                    Logger.LogError(markEx, "Placement analysis {0}: could not mark the failed run stale.", placementAnalysisSetId);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Flattens the response calc → analysis → explosives → results lazily; explosives with null
    /// results and results with a null value or an id ending in "dq" are skipped, and a result
    /// whose calc id, opposing feature or opposing face isn't found yields null, removed by the
    /// final Where.
    /// </summary>
    private IEnumerable<PlacementCalculationResult> MapResults(List<Calculation> calcResults,
        Dictionary<string, CalcKey> calcKeys,
        Dictionary<Guid, Torridor.Business.DomainEntities.Facilities.MapFeature> oppFeatureById,
        Dictionary<Guid, FeatureFace> oppFaceById, PlacementAnalysisSet set, Guid projectId)
    {
        // One timestamp taken per call, so all rows from one batch share AnalysisTimestamp.
        var ts = DateTime.UtcNow;
        return calcResults.SelectMany(result => (result.analysis ?? new List<PesEs>()).SelectMany(analysis =>
            (analysis.explosives ?? new List<Explosive>()).Where(e => e.results != null).SelectMany(explosive =>
                explosive.results.Where(r => r.value != null && !r.id.EndsWith("dq")).Select(explosiveResult =>
                {
                    // result.id is the calc id generated in AnalyzeAsync; an id the engine returns
                    // that isn't in calcKeys produces no row.
                    if (!calcKeys.TryGetValue(result.id, out var key)) return null;
                    if (!oppFeatureById.TryGetValue(key.OpposingFeatureId, out var oppFeature)) return null;
                    if (!oppFaceById.TryGetValue(key.OpposingFaceId, out var oppFace)) return null;
                    // Each result becomes one row; Selected is true only for the result id
                    // "req_dist", and Shape is null whenever BuildArc can't parse or convert the
                    // value.
                    return new PlacementCalculationResult
                    {
                        PlacementAnalysisSetId = set.Id,
                        PlacementFaceId = key.PlacementFaceId,
                        OpposingFaceId = key.OpposingFaceId,
                        OpposingFeatureId = key.OpposingFeatureId,
                        ProjectId = projectId,
                        SitedExplosiveId = key.SitedExplosiveId,
                        OpposingSitedExplosiveId = key.OpposingSitedExplosiveId,
                        Direction = key.Direction,
                        Criteria = key.Criteria,
                        Name = explosiveResult.id,
                        Value = explosiveResult.value,
                        Units = explosiveResult.units,
                        ExposureType = explosiveResult.exposure_type,
                        GoverningCriteria = explosiveResult.governingCriteria,
                        CriteriaVersion = explosiveResult.criteriaVersion,
                        AnalysisTimestamp = ts,
                        Selected = explosiveResult.id == "req_dist",
                        Shape = BuildArc(oppFeature, oppFace, explosiveResult.value, explosiveResult.units)
                    };
                })))).Where(r => r != null);
    }

    /// <summary>
    /// Either face flag set means barricaded; a "B" override whose value parses as an integer
    /// replaces that, 1 giving true and any other integer false, while an empty or non-numeric
    /// value keeps the face result. Faces false and true give true; an override of "0" then turns
    /// it false.
    /// </summary>
    private static bool ResolveBarricaded(bool? pesFaceBarricaded, bool? esFaceBarricaded, PlacementFeatureRelationship barricadedOverride)
    {
        var barricaded = (pesFaceBarricaded ?? false) || (esFaceBarricaded ?? false);
        if (barricadedOverride != null && !string.IsNullOrEmpty(barricadedOverride.Value) && int.TryParse(barricadedOverride.Value, out var b))
            barricaded = b == 1;
        return barricaded;
    }

    /// <summary>
    /// Converts the engine's distance into meters and draws an arc around the opposing feature;
    /// with thousands separators allowed, "1,250.5" in "ft" reads as 1250.5 feet before conversion.
    /// </summary>
    private Geometry BuildArc(Torridor.Business.DomainEntities.Facilities.MapFeature oppFeature, FeatureFace oppFace, string value, string units)
    {
        // The engine returns dot-decimal values, so parsing uses the invariant culture rather than
        // the server's culture.
        if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var valueDouble)) return null;
        if (oppFeature.Shape == null) return null;
        double valueMeter;
        // Units are matched exactly; anything other than "ft" or "m", including a different case,
        // yields no shape.
        switch (units)
        {
            case "ft": valueMeter = FeetUnits.Default.ToMeters(valueDouble); break;
            case "m": valueMeter = valueDouble; break;
            default: return null;
        }
        // The arc is built from the opposing feature's shape, the face's crown shape and the
        // radius in meters.
        return ArcGeometryHelper.CreateArc(oppFeature.Shape, oppFace.CrownShape, valueMeter, gFactory);
    }

    /// <summary>
    /// Rebuilds and sends the engine calculation for ONE PlacementCalculationResult row on demand
    /// (details panel only) and returns its parsed analysis and criteria traces.
    /// Returns null when the row can't be found (stale panel), either face is no longer eligible (the
    /// placement face or the opposing face lost its usable analysis side), or the engine returns nothing.
    /// </summary>
    public async Task<PlacementCalculationDetails> GetCalculationDetailsAsync(Guid placementAnalysisSetId, int calcId, CancellationToken ct = default)
    {
        // Matching on both set id and row id means a row id from another set returns null.
        var row = await repo.Get<PlacementCalculationResult>().FirstOrDefaultAsync(r => r.PlacementAnalysisSetId == placementAnalysisSetId && r.Id == calcId, ct);
        if (row == null) return null;

        // Same graph as AnalyzeAsync minus operating-line assignments, which the request building
        // doesn't read.
        var set = await repo.Get<PlacementAnalysisSet>("PlacementFeature.Cats", "PlacementFeature.Attributes", "PlacementFeature.Explosives.Attributes",
            "PlacementFeature.Faces", "PlacementFeature.Relationships", "HostProject")
            .FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId, ct);
        if (set?.PlacementFeature == null) return null;

        // Loaded by id alone, with no layer filter, since the row already names the feature.
        var oppFeature = await repo.Get<Torridor.Business.DomainEntities.Facilities.MapFeature>("Faces", "Cats", "Attributes", "Explosives.Attributes")
            .FirstOrDefaultAsync(f => f.Id == row.OpposingFeatureId, ct);
        if (oppFeature == null) return null;

        var pFace = set.PlacementFeature.Faces?.FirstOrDefault(f => f.Id == row.PlacementFaceId);
        var oppFace = oppFeature.Faces?.FirstOrDefault(f => f.Id == row.OpposingFaceId);
        if (pFace == null || oppFace == null) return null;
        // Despite its name this holds the side scheme for the placement's first cat under the
        // row's criteria, computed the same way as in AnalyzeAsync.
        var placementVerdict = CriteriaDictionary.SideScheme(row.Criteria, set.PlacementFeature.Cats?.Where(c => c.Criteria == row.Criteria).Select(c => c.Cat).FirstOrDefault() ?? string.Empty);
        // The same face eligibility as the batch run is re-checked, so a face edited since the run
        // returns null instead of a calculation the run wouldn't have made.
        if (!FaceApplicability.CanSend(FaceApplicability.CheckSide(pFace.Segment, placementVerdict))) return null;
        // Analyzable faces are recomputed over all of the feature's current faces and cats.
        var analyzableOppFaceIds = FaceApplicability.AnalyzableFaceIds(oppFeature.Faces, oppFeature.Cats, CriteriaDictionary);
        if (!analyzableOppFaceIds.Contains(oppFace.Id)) return null;

        var calc = BuildSingleCalculation(set, oppFeature, pFace, oppFace, row);
        if (calc == null) return null;
        // Sent as a single-item list, and only the first returned calc is read.
        var response = await Pufferfish.CalculateMassAsync(new List<Calculation> { calc }, ct);
        var calcResult = response?.FirstOrDefault();
        if (calcResult == null) return null;
        // The PES and ES trace paths come from the first analysis entry of that calc.
        var pesEs = (calcResult.analysis ?? new List<PesEs>()).FirstOrDefault();

        // row.Name stored the engine result id, so it picks the same result again; when it's
        // absent the details carry empty paths rather than null.
        var result = (calcResult.analysis ?? new List<PesEs>()).SelectMany(a => a.explosives ?? new List<Explosive>())
            .SelectMany(e => e.results ?? new List<Result>()).FirstOrDefault(r => r.id == row.Name);
        return new PlacementCalculationDetails
        {
            Id = row.Id,
            AnalysisPath = result?.analysisPath ?? Array.Empty<string>(),
            CriteriaPath = result?.criteriaPath ?? Array.Empty<string>(),
            PesAnalysisPath = pesEs?.pes?.analysisPath ?? Array.Empty<string>(),
            EsAnalysisPath = pesEs?.es?.analysisPath ?? Array.Empty<string>()
        };
    }

    // Rebuilds the single calc for one persisted PlacementCalculationResult row, whichever half it
    // belongs to, the per-row twin of the save path's batch loop: forward =
    // the explosive sited on the placement's own face, reverse = one of the
    // opposing feature's explosives. Guarded against a missing explosive as stale data.
    private Calculation BuildSingleCalculation(PlacementAnalysisSet set, Torridor.Business.DomainEntities.Facilities.MapFeature oppFeature, PlacementFeatureFace pFace, FeatureFace oppFace, PlacementCalculationResult row)
    {
        var crit = row.Criteria;
        var projectDefaults = set.HostProject?.AnalysisDefaultValues ?? AnalysisDefault.None;
        var relationships = set.PlacementFeature.Relationships ?? new List<PlacementFeatureRelationship>();
        var placementCats = set.PlacementFeature.Cats ?? new List<PlacementFeatureCat>();
        var placementAttrs = set.PlacementFeature.Attributes ?? new List<PlacementFeatureAttribute>();
        // Same override lookup as the batch loop: first "B" relationship with no criteria for this
        // opposing feature.
        var barricadedOverride = relationships.FirstOrDefault(r => r.OpposingFeatureId == oppFeature.Id && string.IsNullOrEmpty(r.Criteria) && r.Name == "B");
        var pesCatCode = placementCats.Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty;
        var pesAttributes = placementAttrs.Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList();
        var oppCatCode = (oppFeature.Cats ?? new List<FeatureCat>()).Where(c => c.Criteria == crit).Select(c => c.Cat).FirstOrDefault() ?? string.Empty;
        var oppAttributes = (oppFeature.Attributes ?? new List<FeatureAttribute>()).Where(a => a.Criteria == crit).Select(a => (a.Name, a.Value)).ToList();

        string relatedCode;
        bool barricaded;
        BuildPesEsArgs args;
        // Direction decides where the explosive comes from and which side is the PES, matching the
        // two halves of the batch loop.
        if (row.Direction == PlacementCalculationDirection.Forward)
        {
            // A forward row without a sited explosive id, or whose explosive no longer exists on
            // the placement, gives null, which the caller turns into null details.
            if (row.SitedExplosiveId == null) return null;
            var placed = (set.PlacementFeature.Explosives ?? new List<PlacementSitedExplosive>()).FirstOrDefault(e => e.Id == row.SitedExplosiveId.Value);
            if (placed == null) return null;
            // The trailing ?? also turns a matching relationship whose Value is null into the
            // default code.
            relatedCode = relationships.Where(r => r.OpposingFeatureId == oppFeature.Id && r.Criteria == crit && r.Name == RelationshipName && r.Direction == PlacementCalculationDirection.Forward)
                .Select(r => r.Value).FirstOrDefault(PufferfishConstants.DefaultUnrelatedCode) ?? PufferfishConstants.DefaultUnrelatedCode;
            barricaded = ResolveBarricaded(pFace.Barricaded, oppFace.Barricaded, barricadedOverride);
            var spec = new ExplosiveSpec
            {
                Name = placed.Name,
                ClientId = placed.Id.ToString(),
                Weights = (placed.Attributes ?? new List<PlacementExplosiveAttribute>()).Select(a => (a.Name, a.Value)).ToList()
            };
            args = new BuildPesEsArgs
            {
                Criteria = crit,
                RelatedCode = relatedCode,
                DefaultValues = projectDefaults,
                IsBarricaded = barricaded,
                PesTypeCode = pesCatCode,
                PesSegment = pFace.Segment ?? 0,
                PesAttributes = pesAttributes,
                EsTypeCode = oppCatCode,
                EsSegment = oppFace.Segment ?? 0,
                EsAttributes = oppAttributes,
                Explosives = new List<ExplosiveSpec> { spec }
            };
        }
        else
        {
            // Reverse rows must name an opposing explosive that still exists on the opposing
            // feature; otherwise null.
            if (row.OpposingSitedExplosiveId == null) return null;
            var opposingExplosive = (oppFeature.Explosives ?? new List<SitedExplosive>()).FirstOrDefault(e => e.Id == row.OpposingSitedExplosiveId.Value);
            if (opposingExplosive == null) return null;
            relatedCode = relationships.Where(r => r.OpposingFeatureId == oppFeature.Id && r.Criteria == crit && r.Name == RelationshipName && r.Direction == PlacementCalculationDirection.Reverse)
                .Select(r => r.Value).FirstOrDefault(PufferfishConstants.DefaultUnrelatedCode) ?? PufferfishConstants.DefaultUnrelatedCode;
            // Opposing face first, as in the reverse batch loop; the OR in ResolveBarricaded makes
            // the order irrelevant to the result.
            barricaded = ResolveBarricaded(oppFace.Barricaded, pFace.Barricaded, barricadedOverride);
            var spec = new ExplosiveSpec
            {
                Name = opposingExplosive.Name,
                ClientId = opposingExplosive.Id.ToString(),
                Weights = (opposingExplosive.Attributes ?? new List<ExplosiveAttribute>()).Select(a => (a.Name, a.Value)).ToList()
            };
            args = new BuildPesEsArgs
            {
                Criteria = crit,
                RelatedCode = relatedCode,
                DefaultValues = projectDefaults,
                IsBarricaded = barricaded,
                PesTypeCode = oppCatCode,
                PesSegment = oppFace.Segment ?? 0,
                PesAttributes = oppAttributes,
                EsTypeCode = pesCatCode,
                EsSegment = pFace.Segment ?? 0,
                EsAttributes = pesAttributes,
                Explosives = new List<ExplosiveSpec> { spec }
            };
        }
        // The fresh calc id isn't recorded anywhere; GetCalculationDetailsAsync reads the response
        // by position instead.
        return CalculationPayloadBuilder.Build(Guid.NewGuid().ToString(), 0f, new[] { args });
    }

    /// <summary>
    /// Origin of one generated calc, keyed by its calc id; forward keys set only SitedExplosiveId
    /// and reverse keys only OpposingSitedExplosiveId.
    /// </summary>
    private struct CalcKey
    {
        public Guid PlacementFaceId;
        public Guid OpposingFaceId;
        public Guid OpposingFeatureId;
        public Guid? SitedExplosiveId;
        public Guid? OpposingSitedExplosiveId;
        public string Criteria;
        public PlacementCalculationDirection Direction;
    }
}
