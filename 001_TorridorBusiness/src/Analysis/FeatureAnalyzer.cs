/*
 * Runs the analysis of one PES feature inside a single database transaction and stores its
 * results. AnalyzeFeature locks the project and the feature row, then decides for each criteria
 * whether the feature counts as a PES and which of its faces may be analyzed. It clears the
 * feature's earlier rows, pairs its faces with nearby ES faces of other features, and bulk-inserts
 * those encumberances with their measured distances. Unless the run is spatial only, it reads
 * those encumberances back, sends PES-ES and planning calculations to the remote engine over HTTP,
 * maps the returned values, shapes and errors into rows, and stamps the feature and the analysis
 * record. GetAnalysisTextDetails reruns the engine calls without writing anything, to recover the
 * analysis and criteria paths of stored rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using System.Globalization;
using System.Linq;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.Linemerge;
using NetTopologySuite.Geometries;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Text;
using NetTopologySuite.Operation.OverlayNG;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetTopologySuite.Geometries.Utilities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.Services;
using Torridor.Common.Extensions;
namespace Torridor.Business.Analysis
{
    /// <summary>
    /// State is limited to the injected collaborators and one geometry factory. No field carries
    /// results from one call to the next, so each AnalyzeFeature call rebuilds what it needs from
    /// the repository.
    /// </summary>
    public class FeatureAnalyzer : IFeatureAnalyzer, IDisposable
    {
        /// <summary>
        /// Default factory, used only to build the two-point distance lines in RunSpatialAnalysis;
        /// AnalyzeFeature passes it in as shapeFactory.
        /// </summary>
        private GeometryFactory gFactory;
        /// <summary>
        /// Repository shared by every method. AnalyzeFeature opens its transaction on it, and the
        /// same instance is handed to the static helpers.
        /// </summary>
        private ITorridorRepository repo { get; set; }
        private AnalysisOptions AnalysisOptions { get; set; }
        private ILogger<FeatureAnalyzer> Logger { get; set; }
        private Process.Statistics.IProcessStats ProcessStats { get; set; }
        private IBulkInsert BulkInserter { get; set; }
        /// <summary>
        /// Source of side schemes, PES verdicts and planning types; the PES and face decisions in
        /// this class are made through it, directly or via FaceApplicability.
        /// </summary>
        private Torridor.Business.Services.ICriteriaDictionary CriteriaDictionary { get; set; }
        /// <summary>
        /// Collaborators are stored for the instance's life. Apart from reading the options value,
        /// the constructor makes no calls on them.
        /// </summary>
        public FeatureAnalyzer(ITorridorRepository Repo, IBulkInsert bulkInserter, IOptionsMonitor<AnalysisOptions> analysisOptions, ILogger<FeatureAnalyzer> logger, Process.Statistics.IProcessStats processStats, Torridor.Business.Services.ICriteriaDictionary criteriaDictionary) 
        {
            this.repo = Repo;
            this.BulkInserter = bulkInserter;
            this.Logger = logger;
            this.ProcessStats = processStats;
            this.CriteriaDictionary = criteriaDictionary;

            // The options are read once, so later changes the monitor reports are not seen by this
            // instance: AnalysisUrl and BatchInsertSize stay as they were at construction.
            AnalysisOptions = analysisOptions.CurrentValue;
            gFactory = new GeometryFactory();
        }
        
        /// <summary>
        /// Only drops the references held by the instance; none of the collaborators is disposed or
        /// closed here.
        /// </summary>
        public void Dispose(){
            AnalysisOptions = null;
            repo = null;
            BulkInserter = null;
            Logger = null;
            ProcessStats = null;
            CriteriaDictionary = null;
        }


        /// <summary>
        /// Sends a batch of calculations to the engine and returns its reply as the same DTO type.
        /// The list is serialized to a UTF-8 JSON body and posted to the MassCalculation path
        /// relative to AnalysisOptions.AnalysisUrl. Any status other than 200 raises an Exception
        /// whose message is the response body, which the caller's catch in AnalyzeFeature turns
        /// into a failure row.
        /// </summary>
        private async Task<List<Torridor.Business.DTO.Criteria.Calculation>> _engineAnalyze(List<Torridor.Business.DTO.Criteria.Calculation> calculations)
        {
            var client = new HttpClient();
            client.BaseAddress = new Uri(this.AnalysisOptions.AnalysisUrl);
            StringContent content = new StringContent(calculations.SerializeFromObject(), Encoding.UTF8, System.Net.Mime.MediaTypeNames.Application.Json);

            // Await the task.
            int postTimeoutMS = 15000;
            using var response = client.PostAsync(PufferfishConstants.MassCalculation, content);
            // WaitAsync throws a TimeoutException once 15000 ms pass without the post finishing,
            // which ends the caller's run the same way a failed request does.
            await response.WaitAsync(TimeSpan.FromMilliseconds(postTimeoutMS));
            var responseResult = await response.Result.Content.ReadAsStringAsync();

            //Not OK on return, stop and bail
            if (response.Result.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception(responseResult);
            }
            // The mappers read each returned calculation's id as the id that was sent: an
            // encumberance id for PES-ES calculations and a PES face Guid for planning
            // calculations.
            return responseResult.DeserializeToObject<List<Torridor.Business.DTO.Criteria.Calculation>>();

        }

        /// <summary>
        /// Pairs each analyzable PES face of the feature with the ES faces of other features that
        /// it reaches, and measures the shortest distance of each pair. A face is used only if its
        /// criteria is in the run, it has a PES search zone, and EvaluateFaces admitted it.
        /// Failures are caught at the pair or face level and turned into AnalysisError rows, so a
        /// bad geometry drops a pair or a face rather than the run. Each PES face's results are
        /// also left on its EncumberancesAsPes list for MapPesEsResults to find.
        /// </summary>
        private Task<(List<EncumberanceResult>, List<AnalysisError>)> RunSpatialAnalysis(AnalysisFeature analysisFeature, List<string> criteria, Dictionary<string, Torridor.Business.Services.PesVerdict> pesVerdicts, HashSet<Guid> analyzedFaceIds, ITorridorRepository repo, GeometryFactory shapeFactory)
        {

            var encumberanceResults = new List<EncumberanceResult>();
            var spatialErrors = new List<AnalysisError>();

            // ES face candidates, queried once per criteria. Faces whose side cannot be sent are
            // not paired; they are reported as errors instead, once per face per batch.
            var esCandidatesByCriteria = new Dictionary<string, List<EsFaceCandidate>>();
            // Local to this call, so it dedupes one sideless ES face across all PES faces of this
            // feature; each call starts with an empty set.
            var reportedSidelessEsFaces = new HashSet<System.Guid>();
            HashSet<System.Guid> batchFeatureIds = null; // features of this batch, fetched at most once, lazily

            foreach (var pesFace in analysisFeature.Feature.Faces.Where(f => criteria.Contains(f.Criteria) && f.PesSearchZoneShape != null && analyzedFaceIds.Contains(f.Id)))
            {
                // A criteria whose verdict is NotPes gets an empty list, so MapPesEsResults finds
                // no encumberances on this face.
                if (!IsPesFor(pesVerdicts, pesFace.Criteria))
                {
                    // Known not-PES type: no encumberances are analyzed with this face as the PES.
                    pesFace.EncumberancesAsPes = new List<EncumberanceResult>();
                    continue;
                }
                // Each PES face gets its own try. A failure in one face leaves the results already
                // collected for earlier faces in place.
                try
                {
                    // The candidate query depends only on the criteria, so PES faces sharing a
                    // criteria, such as several sides under one criteria, share one query.
                    if (!esCandidatesByCriteria.TryGetValue(pesFace.Criteria, out var esCandidates))
                    {
                        esCandidates = EsCandidates(analysisFeature, pesFace.Criteria, repo);
                        esCandidatesByCriteria[pesFace.Criteria] = esCandidates;
                    }

                    // A pair is considered iff: (1) ES buffer intersects PES search zone, and (2) PES face intersects ES buffer.
                    var touching = esCandidates
                        .Where(ef => SafeIntersects(ef.FaceShape, pesFace.PesSearchZoneShape, ef.Id, ef.ParentFeatureId, pesFace, analysisFeature, spatialErrors)
                            && (ef.CrownShape == null || SafeIntersects(ef.CrownShape, pesFace.FaceShape, ef.Id, ef.ParentFeatureId, pesFace, analysisFeature, spatialErrors)))
                        .ToList();

                    // Sideless faces are reported only when the ES would actually be considered as a
                    // target, and once per face per batch: a per-analysis set cannot
                    // dedupe, since the same ES feature is analyzed once per targeted PES.
                    var sidelessTouching = touching.Where(ef => !ef.Sendable).ToList();
                    // Deferred: the sendable faces are enumerated only when facePairs is consumed
                    // further down, not here.
                    var cleanAfter = touching.Where(ef => ef.Sendable);
                    // The batch's feature ids are loaded only when needed. If there are no
                    // sideless faces the set may stay null, and that is harmless because the
                    // filter on the loop below is never invoked on an empty sequence.
                    if (sidelessTouching.Any())
                    {
                        // Holds every FeatureId in this feature's analysis set. The ??= makes it a
                        // single read per call, reused for later PES faces.
                        batchFeatureIds ??= repo.Get<AnalysisFeature>().Where(af => af.AnalysisSetId == analysisFeature.AnalysisSetId)
                        .Select(af => af.FeatureId).ToHashSet();
                    }
                    // Sideless faces whose parent feature is itself in this analysis set are not
                    // reported here; only ES features outside the set raise an error from this
                    // PES.
                    foreach (var ef in sidelessTouching.Where(ef => !batchFeatureIds.Contains(ef.ParentFeatureId)))
                    {
                        // HashSet.Add returns false for an id that an earlier PES face already
                        // reported, so each face yields one error per call.
                        if (!reportedSidelessEsFaces.Add(ef.Id))
                        {
                            continue;
                        }
                        // The error names this analysis feature and the PES, with the ES feature
                        // in EsId. The ES face is dropped from pairing, not from the run.
                        spatialErrors.Add(new AnalysisError
                        {
                            FeatureId = analysisFeature.Id,
                            ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                            PesId = pesFace.ParentFeatureId,
                            EsId = ef.ParentFeatureId,
                            Criteria = pesFace.Criteria,
                            Checked = false,
                            Occurrences = 1,
                            Message = SideSkipMessage("ES face", ef.Name, ef.FaceType, ef.Side),
                        });
                    }

                    // Given the above pairs, clip each face shape to the other's crown shape.
                    // Distance is computed after, so the clipped-away parts don't get into the distance calculation
                    var facePairs = cleanAfter
                        .Select(esFace => {
                            // The effective shapes start as the raw face shapes and are replaced
                            // only by a crown clip, so a pair in which neither side has a crown
                            // keeps both shapes whole.
                            var pesEffectiveShape = pesFace.FaceShape;
                            var esEffectiveShape = esFace.FaceShape;
                            try
                            {
                                // The ES face is cut to the PES crown and, independently, the PES
                                // face is cut to the ES crown. Each operand first goes through
                                // SanitizeForOverlay so that invalid input is repaired before the
                                // overlay.
                                if (pesFace.CrownShape != null)
                                    esEffectiveShape = OverlayNGRobust.Overlay(SanitizeForOverlay(esEffectiveShape), SanitizeForOverlay(pesFace.CrownShape), NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
                                if (esFace.CrownShape != null)
                                    pesEffectiveShape = OverlayNGRobust.Overlay(SanitizeForOverlay(pesEffectiveShape), SanitizeForOverlay(esFace.CrownShape), NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
                            }
                            catch (NetTopologySuite.Geometries.TopologyException topoEx)
                            {
                                // Logs all four shapes as WKT so the failing overlay can be
                                // reproduced, then records a pair-level error; returning null
                                // drops only this pair.
                                Logger.LogError(topoEx,
                                    "OverlayNG INTERSECTION failed for esFace {EsFaceId} / pesFace {PesFaceId}; esFaceShape WKT: {EsWkt}; pesFaceShape WKT: {PesWkt}; pesCrown WKT: {PesCrownWkt}; esCrown WKT: {EsCrownWkt}",
                                    esFace.Id, pesFace.Id,
                                    esFace.FaceShape?.AsText(),
                                    pesFace.FaceShape?.AsText(),
                                    pesFace.CrownShape?.AsText(),
                                    esFace.CrownShape?.AsText());
                                spatialErrors.Add(new AnalysisError
                                {
                                    FeatureId = analysisFeature.Id,
                                    ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                    PesId = pesFace.ParentFeatureId,
                                    EsId = esFace.ParentFeatureId,
                                    Criteria = pesFace.Criteria,
                                    Message = $"Spatial analysis pair skipped: OverlayNG clipping failed between this PES (face {pesFace.Id}) and ES face {esFace.Id} (parent feature {esFace.ParentFeatureId}). Reason: {topoEx.Message}",
                                });
                                return null;
                            }
                            // Anonymous pair carrying the clipped shapes together with the ES
                            // candidate, which supplies the ids.
                            return new { pesFaceShape = pesEffectiveShape, esFaceShape = esEffectiveShape, esFace };
                        })
                        .Where(facePair => facePair != null)
                        .Where(facePair => !facePair.esFaceShape.IsEmpty && !facePair.pesFaceShape.IsEmpty);

                    // The Where calls above remove failed pairs and pairs whose clip left nothing,
                    // for example a PES crown that does not overlap the ES face. facePairs is
                    // lazy: the ToArray at the end of this chain is its single enumeration, and it
                    // runs the clipping, the distance and the error recording, so each pair is
                    // handled once.
                    var pesEncumberanceResults = facePairs
                        .Select(facePair =>
                        {
                            LineString distanceLine;
                            try
                            {
                                // NearestPoints returns the closest point on the PES shape and the
                                // closest point on the ES shape. Shapes that overlap give two
                                // equal points and a zero distance.
                                Coordinate[] nearestPointsA = DistanceOp.NearestPoints(facePair.pesFaceShape, facePair.esFaceShape);
                                // Copying only X and Y makes the line two-dimensional, so Length
                                // is the plane distance in the shapes' coordinate units. Points
                                // (0,0) and (3,4) give a line of length 5, stored as PesEsDistance
                                // 5f.
                                distanceLine = shapeFactory.CreateLineString(nearestPointsA.Select(coord => new Coordinate(coord.X, coord.Y)).ToArray());
                            }
                            catch (Exception distEx)
                            {
                                // Any exception here, not only a topology failure, skips just this
                                // pair and records why.
                                Logger.LogError(distEx,
                                    "Distance/result projection failed for esFace {EsFaceId} / pesFace {PesFaceId}; skipping pair",
                                    facePair.esFace.Id, pesFace.Id);
                                spatialErrors.Add(new AnalysisError
                                {
                                    FeatureId = analysisFeature.Id,
                                    ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                    PesId = pesFace.ParentFeatureId,
                                    EsId = facePair.esFace.ParentFeatureId,
                                    Criteria = pesFace.Criteria,
                                    Message = $"Spatial analysis pair skipped: distance computation failed between this PES (face {pesFace.Id}) and ES face {facePair.esFace.Id} (parent feature {facePair.esFace.ParentFeatureId}). Reason: {distEx.Message}",
                                });
                                return null;
                            }

                            // The result carries both face ids, the measured line, and the PES
                            // feature and project; its Id is not assigned in this method.
                            return new EncumberanceResult
                            {
                                FeatureId = analysisFeature.Id,
                                AnalysisTimestamp = DateTime.UtcNow,
                                PesFaceId = pesFace.Id,
                                EsFaceId = facePair.esFace.Id,
                                MeasurementLine = distanceLine,
                                PesEsDistance = (float)distanceLine.Length,
                                ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                PesId = pesFace.ParentFeatureId,
                            };
                        })
                        .Where(result => result != null)
                        .ToArray();
                    // Collected for the single bulk insert in AnalyzeFeature.
                    encumberanceResults.AddRange(pesEncumberanceResults);

                    // Kept on the face so MapPesEsResults can find the PES face of an
                    // encumberance, and that face's crown, when it shapes result arcs.
                    pesFace.EncumberancesAsPes = pesEncumberanceResults.ToList();

                }
                catch (Exception faceEx)
                {
                    // Anything uncaught in the steps above, such as a failing candidate query,
                    // drops the whole PES face. Its pairs not yet added are discarded and its list
                    // is reset to empty, while errors recorded before the throw remain.
                    Logger.LogError(faceEx,
                        "Spatial analysis failed for pesFace {PesFaceId} on feature {FeatureId}; skipping pesFace",
                        pesFace.Id, analysisFeature.FeatureId);
                    spatialErrors.Add(new AnalysisError
                    {
                        FeatureId = analysisFeature.Id,
                        ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                        PesId = pesFace.ParentFeatureId,
                        Criteria = pesFace.Criteria,
                        Message = $"Spatial analysis aborted for this PES (face {pesFace.Id}); some encumberance pairs may be missing. Reason: {faceEx.Message}",
                    });
                    pesFace.EncumberancesAsPes = new List<EncumberanceResult>();
                }
            }

            // All the work above is synchronous; the tuple is wrapped in a completed task for
            // RunAsyncTask.
            return Task.FromResult((encumberanceResults, spatialErrors));
        }


        /// <summary>
        /// The candidate ES faces of one criteria in the project, side-checked per feature,
        /// queried once per criteria and reused for every PES face of that criteria.
        /// <para>Each ES feature's side scheme comes from its first non-blank cat for the criteria,
        /// and only the faces <c>FaceApplicability.ActiveFaceIds</c> selects for that feature are kept.</para>
        /// </summary>
        private List<EsFaceCandidate> EsCandidates(AnalysisFeature analysisFeature, string criteria, ITorridorRepository repo)
        {
            // Faces of other features in the same project that have the requested criteria and sit
            // on a facility-shapes layer. The projection keeps only the columns a candidate needs,
            // plus the feature's cat.
            var faceCandidates = repo.Get<FeatureFace>()
                .Where(ff => ff.ParentFeatureId != analysisFeature.FeatureId)
                .Where(ef => ef.ParentFeature.HostProjectId == analysisFeature.Feature.HostProjectId)
                .Where(ef => ef.Criteria == criteria)
                .Where(ef => ef.ParentFeature.Layer.LayerType == Torridor.Business.DomainEntities.Projects.MapLayerType.FacilityShapes)
                .Select(ff => new
                    {
                        ff.FaceShape,
                        ff.Segment,
                        ff.CrownShape,
                        ff.Id,
                        ff.ParentFeatureId,
                        ff.Name,
                        ff.FaceType,
                        ff.Criteria,
                        Included = ff.Included,
                        // The feature's first non-blank cat for the face's criteria, resolved through the criteria
                        // dictionary below.
                        Cat = ff.ParentFeature.Cats
                            .Where(c => c.Criteria == ff.Criteria && c.Cat != null && c.Cat.Trim() != "")
                            .OrderBy(c => c.Index).Select(c => c.Cat).FirstOrDefault()
                    })
                .ToList();

            var esFaceCandidates = new List<EsFaceCandidate>();
            // Faces are handled per ES feature, because both the side scheme and the active-face
            // rule depend on that feature's cat.
            foreach (var featureFaces in faceCandidates.GroupBy(r => r.ParentFeatureId))
            {
                // Every row of one feature carries the same Cat, since it depends only on the
                // feature and the criteria. The first non-blank one is therefore the feature's
                // cat, or null when it has none.
                var cat = featureFaces.Select(r => r.Cat).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
                // No cat means no scheme. CheckSide then receives null, and the predicate given to
                // ActiveFaceIds answers true, as IsPerimeter would.
                var scheme = cat == null ? null : this.CriteriaDictionary.SideScheme(criteria, cat);
                // ActiveFaceIds decides which of the feature's faces count. Each face is described
                // by its id, type, criteria, segment, Included flag, and whether it has a
                // non-empty shape.
                var active = FaceApplicability.ActiveFaceIds(featureFaces
                    .Select(r => new FaceRuleInput(r.Id, r.FaceType, r.Criteria, r.Segment, r.Included,
                        r.FaceShape != null && !r.FaceShape.IsEmpty)), _ => scheme?.IsPerimeter ?? true);
                // Only active faces become candidates, each carrying the result CheckSide gives
                // for its segment. Faces with an unsendable side are kept here and sorted out in
                // RunSpatialAnalysis.
                esFaceCandidates.AddRange(featureFaces
                    .Where(r => active.Contains(r.Id))
                    .Select(r => new EsFaceCandidate(r.Id, r.ParentFeatureId, r.Name, r.FaceType,
                        r.FaceShape, r.CrownShape, FaceApplicability.CheckSide(r.Segment, scheme))));
            }
            // Empty when the project has no matching faces; every PES face of this criteria then
            // ends with an empty result list.
            return esFaceCandidates;
        }

        /// <summary>
        /// The active, side-checked faces of a feature, plus an error for each face skipped
        /// for its side and one warning per criteria face group that is analyzed without a
        /// side check because the dictionary has no side scheme for the feature's type (the
        /// warning that pairs with <see cref="FaceApplicability.SideCheck.Unchecked"/>).
        /// </summary>
        private (HashSet<System.Guid> analyzedFaceIds, List<AnalysisError> errors) EvaluateFaces(
            AnalysisFeature analysisFeature, List<string> criteriaList, bool logWarnings = true)
        {
            var feature = analysisFeature.Feature;
            // Null face or cat collections are treated as empty, so a feature without faces yields
            // no analyzed faces and no errors.
            var faces = feature.Faces ?? new List<FeatureFace>();
            var cats = feature.Cats ?? new List<FeatureCat>();
            // Faces that ActiveFaceIds rejects are left out silently: they get neither an analyzed
            // id nor an error.
            var active = FaceApplicability.ActiveFaceIds(faces, cats, this.CriteriaDictionary);
            var analyzedFaceIds = new HashSet<System.Guid>();
            var errors = new List<AnalysisError>();
            foreach (var group in faces.Where(f => criteriaList.Contains(f.Criteria) && active.Contains(f.Id))
                .GroupBy(f => f.Criteria))
            {
                // One scheme per criteria group, looked up from the feature's cats.
                var scheme = FaceApplicability.SchemeFor(cats, group.Key, this.CriteriaDictionary);
                var uncheckedFaceCount = 0;
                foreach (var face in group)
                {
                    var side = FaceApplicability.CheckSide(face.Segment, scheme);
                    // Unchecked means no scheme is known. The face is still analyzed, but it is
                    // counted for the single warning after the loop.
                    if (side == FaceApplicability.SideCheck.Unchecked)
                    {
                        uncheckedFaceCount += 1;
                        analyzedFaceIds.Add(face.Id);
                    }
                    else if (side == FaceApplicability.SideCheck.NoSide ||
                        side == FaceApplicability.SideCheck.OutOfScheme)
                    {
                        // NoSide and OutOfScheme faces are reported one by one and left out of
                        // analyzedFaceIds, so RunSpatialAnalysis and both engine phases skip them.
                        errors.Add(SideSkipError(analysisFeature, feature, face.Criteria,
                            SideSkipMessage("Face", face.Name, face.FaceType,
                                FaceApplicability.CheckSide(face.Segment, scheme))));
                    }
                    else
                    {
                        // Any other side result admits the face.
                        analyzedFaceIds.Add(face.Id);
                    }
                }
                // One warning row per criteria group, not per face. Three unchecked faces give "3
                // faces were analyzed..."; one gives "1 face was analyzed...".
                if (uncheckedFaceCount > 0)
                {
                    // logWarnings only silences the log line; the warning error is built either
                    // way.
                    if (logWarnings)
                    {
                        Logger?.LogWarning(
                            "Feature {FeatureId}: no side scheme is known for its criteria {Criteria} type; {Count} face(s) analyzed without a side check.",
                            feature.Id, SafeCode(group.Key), uncheckedFaceCount);
                    }
                    errors.Add(SideSkipError(analysisFeature, feature, group.Key,
                        $"Warning: the criteria dictionary has no side definitions for this facility's type, so {uncheckedFaceCount} face{(uncheckedFaceCount == 1 ? " was" : "s were")} analyzed without checking the analysis side."));
                }
            }
            return (analyzedFaceIds, errors);
        }

        /// <summary>
        /// Builds an error against the feature as PES with no ES. EvaluateFaces uses it both for
        /// side skips and for unchecked-side warnings.
        /// </summary>
        private static AnalysisError SideSkipError(AnalysisFeature analysisFeature, MapFeature feature, string criteria, string message)
        {
            return new AnalysisError
            {
                FeatureId = analysisFeature.Id,
                ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                PesId = feature.Id,
                EsId = null,
                Criteria = criteria,
                Checked = false,
                Occurrences = 1,
                Message = message,
            };
        }

        /// <summary>
        /// Builds one planning calculation for each analyzed PES face and each planning type of
        /// that face's criteria, then sends them all in one engine call. For example, two admitted
        /// faces under a criteria with three planning types give six calculations. The ES side is a
        /// bare type code with segment 0 and no attributes, and no distance is sent. The id is the
        /// face Guid, which MapPlanningResults parses back into PesFaceId.
        /// </summary>
        private async Task<List<Torridor.Business.DTO.Criteria.Calculation>> RunPlanningAnalysis(AnalysisFeature analysisFeature, List<string> criteriaList, Dictionary<string, Torridor.Business.Services.PesVerdict> pesVerdicts, HashSet<Guid> analyzedFaceIds, Torridor.Business.DomainEntities.Projects.AnalysisDefault analysisDefaultValues, ITorridorRepository repo)
        {
            // Faces of criteria outside the run, faces of NotPes criteria, and faces EvaluateFaces
            // rejected are dropped before any calculation is built.
            var calculations = analysisFeature.Feature.Faces
                .Where(f => criteriaList.Contains(f.Criteria) && IsPesFor(pesVerdicts, f.Criteria) && analyzedFaceIds.Contains(f.Id))
                .SelectMany(face =>
                    this.CriteriaDictionary.PlanningTypes
                        .Where(t => t.criteria == face.Criteria)
                        .Select(planningCat =>
                        {
                            var criteria = face.Criteria;
                            return new Torridor.Business.DTO.Criteria.Calculation
                            {
                                id = face.Id.ToString(),
                                analysis = new List<Torridor.Business.DTO.Criteria.PesEs>()
                                {
                                    new Torridor.Business.DTO.Criteria.PesEs()
                                    {
                                        // The PES type is the feature's first cat for the
                                        // criteria, or empty when it has none. Each sited
                                        // explosive of the criteria is sent with its Guid as
                                        // clientId, which the mappers parse back into SitedHzdId.
                                        critID = criteria,
                                        defaultValues = analysisDefaultValues,
                                        related_code = "unrelated",
                                        is_barricaded = face.Barricaded.GetValueOrDefault(false),
                                        explosives = analysisFeature.Feature.Explosives
                                            .Where(e => e.Criteria == criteria)
                                            .Select(e => new Torridor.Business.DTO.Criteria.Explosive()
                                            {
                                                id = e.Name,
                                                clientId = e.Id.ToString(),
                                                weights = e.Attributes.Select(a => new Torridor.Business.DTO.Criteria.Weight { id = a.Name, value = a.Value }).ToList()
                                            })
                                            .ToList(),
                                        pes = new Torridor.Business.DTO.Criteria.Feature()
                                        {
                                            type_code = analysisFeature.Feature.Cats.Where(c => c.Criteria == criteria).Select(c => c.Cat).FirstOrDefault(""),
                                            segment = face.Segment.GetValueOrDefault(),
                                            attributes = analysisFeature.Feature.Attributes.Where(c => c.Criteria == criteria).Select(c => new Torridor.Business.DTO.Criteria.Attribute { id = c.Name, value = c.Value }).ToList()
                                        },
                                        es = new Torridor.Business.DTO.Criteria.Feature()
                                        {
                                            type_code = planningCat.type_code,
                                            segment = 0,
                                            attributes = new List<Torridor.Business.DTO.Criteria.Attribute>()
                                        }
                                    }
                                }
                            };
                        })
                )
                .ToList();
            // All calculations go in one request, so the 15000 ms limit in _engineAnalyze covers
            // the whole batch.
            return await _engineAnalyze(calculations);
        }

        /// <summary>
        /// Builds one PES-ES calculation for each stored encumberance of this PES feature and sends
        /// them in one engine call. It reads EncumberanceResult rows through the repository, so in
        /// AnalyzeFeature it must run after WriteSpatialResults has inserted this run's pairs. Each
        /// calculation's id is the encumberance id and act_dist_m is its measured distance;
        /// MapPesEsResults and MapErrorResults parse that id back as an int.
        /// </summary>
        private async Task<List<Torridor.Business.DTO.Criteria.Calculation>> RunPesEsAnalysis(AnalysisFeature analysisFeature, List<string> criteriaList, Dictionary<string, Torridor.Business.Services.PesVerdict> pesVerdicts, HashSet<Guid> analyzedFaceIds, Torridor.Business.DomainEntities.Projects.AnalysisDefault analysisDefaultValues, ITorridorRepository repo)
        {

            var calculations = new List<Torridor.Business.DTO.Criteria.Calculation>();
            // Loads the PES and ES faces with each encumberance and groups by ES feature, so each
            // ES feature is loaded once below.
            var esGroups = repo.Get<EncumberanceResult>("PesFace", "EsFace")
                .Where(e => e.PesFace.ParentFeatureId == analysisFeature.FeatureId)
                .GroupBy(e => e.EsFace.ParentFeatureId)
                .ToList();
            foreach (var esGroup in esGroups)
            {
                // First throws if the ES feature row is missing, which ends the run through the
                // caller's catch.
                var esFeature = repo.Get<MapFeature>("Attributes", "Faces", "Cats")
                    .First(f => f.Id == esGroup.Key);
                // Analyzable ES face ids come from the face rules applied to the ES feature's own
                // faces and cats.
                var analyzableEsFaceIds = FaceApplicability.AnalyzableFaceIds(
                    esFeature.Faces, esFeature.Cats, this.CriteriaDictionary);
                foreach (var encumberance in esGroup)
                {
                    // The criteria is taken from the ES face. In pairs built by RunSpatialAnalysis
                    // it equals the PES face's criteria, because EsCandidates only queries faces
                    // of that criteria.
                    var criteria = encumberance.EsFace.Criteria;
                    // Skip encumberances whose criteria is not a PES type for this feature, whose PES
                    // face was not analyzed, or whose ES face is not an analyzable face of the ES feature.
                    if (!IsPesFor(pesVerdicts, criteria) || !analyzedFaceIds.Contains(encumberance.PesFaceId) || !analyzableEsFaceIds.Contains(encumberance.EsFaceId))
                    {
                        continue;
                    }
                    // The ES face is looked up in the loaded feature to read its segment.
                    var esFace = esFeature.Faces.First(f => f.Id == encumberance.EsFaceId);
                    // The relationship is the value of the first relation from this PES to the ES
                    // feature under the same criteria, or DefaultUnrelatedCode when there is none.
                    var relationship = analysisFeature.Feature.RelationsAsPes
                        .Where(r => r.EsId == encumberance.EsFace.ParentFeatureId && r.Criteria == encumberance.EsFace.Criteria && r.Name == Torridor.Business.DomainEntities.Facilities.RelationshipTypeConstants.Relationship)
                        .Select(r => r.Value)
                        .FirstOrDefault(PufferfishConstants.DefaultUnrelatedCode);
                    // Either face being barricaded makes the pair barricaded, unless the override
                    // below applies.
                    var isBarricaded = encumberance.EsFace.Barricaded.GetValueOrDefault(false) || encumberance.PesFace.Barricaded.GetValueOrDefault(false);
                    // The barricading override is a relation to the ES feature with no criteria,
                    // so one stored value applies to every criteria of the pair.
                    var barricadeOverride = analysisFeature.Feature.RelationsAsPes
                        .FirstOrDefault(r => r.EsId == encumberance.EsFace.ParentFeatureId && string.IsNullOrEmpty(r.Criteria) && r.Name == Torridor.Business.DomainEntities.Facilities.RelationshipTypeConstants.Barricading);
                    // Only a value that parses as an int overrides the flags. "1" sets true; any
                    // other integer, such as "0", sets false even when a face is flagged; text
                    // such as "yes" leaves the face flags in force.
                    if (barricadeOverride != null && !string.IsNullOrEmpty(barricadeOverride.Value) && int.TryParse(barricadeOverride.Value, out var barricadeValue))
                    {
                        // A stored barricading relationship overrides the face flags.
                        isBarricaded = barricadeValue == 1;
                    }
                    var Calculation = new Torridor.Business.DTO.Criteria.Calculation()
                    {
                        id = encumberance.Id.ToString(),
                        act_dist_m = encumberance.PesEsDistance,
                        analysis = new List<Torridor.Business.DTO.Criteria.PesEs>()
                        {
                            new Torridor.Business.DTO.Criteria.PesEs()
                            {
                                // PES and ES types, attributes and explosives are all filtered to
                                // the ES face's criteria; a missing cat sends an empty type code.
                                critID = criteria,
                                related_code = relationship,
                                defaultValues = analysisDefaultValues,
                                is_barricaded = isBarricaded,
                                explosives = analysisFeature.Feature.Explosives
                                    .Where(e => e.Criteria == criteria)
                                    .Select(e => new Torridor.Business.DTO.Criteria.Explosive()
                                    {
                                        id = e.Name,
                                        clientId = e.Id.ToString(),
                                        weights = e.Attributes.Select(a => new Torridor.Business.DTO.Criteria.Weight { id = a.Name, value = a.Value }).ToList()
                                    })
                                    .ToList(),
                                pes = new Torridor.Business.DTO.Criteria.Feature()
                                {
                                    type_code = analysisFeature.Feature.Cats.Where(c => c.Criteria == criteria).Select(c => c.Cat).FirstOrDefault(""),
                                    segment = encumberance.PesFace.Segment.GetValueOrDefault(),
                                    attributes = analysisFeature.Feature.Attributes.Where(c => c.Criteria == criteria).Select(c => new Torridor.Business.DTO.Criteria.Attribute { id = c.Name, value = c.Value }).ToList()
                                },
                                es = new Torridor.Business.DTO.Criteria.Feature()
                                {
                                    type_code = esFeature.Cats.Where(c => c.Criteria == criteria).Select(c => c.Cat).FirstOrDefault(""),
                                    segment = esFace.Segment.GetValueOrDefault(),
                                    attributes = esFeature.Attributes.Where(c => c.Criteria == criteria).Select(c => new Torridor.Business.DTO.Criteria.Attribute { id = c.Name, value = c.Value }).ToList()
                                }
                            }
                        }
                    };
                    calculations.Add(Calculation);
                }
            }
            // Sent in one request; an empty list is still posted when no encumberance qualified.
            return await _engineAnalyze(calculations);
        }

        /// <summary>
        /// Runs the full analysis of one analysis feature and returns the finish timestamp, or null
        /// on any failure. The spatialOnly path stops once the encumberances and errors are saved,
        /// and leaves the feature's AnalysisTimestamp null. Phase and operation names are updated
        /// before each step, so a failure message names the step that threw, for example "Spatial
        /// Analysis.Saving".
        /// </summary>
        public async Task<DateTime?> AnalyzeFeature(int AnalysisFeatureId, System.Guid projectId, bool spatialOnly = false)
        {
            // startedDate is recorded on the analysis feature and also used by FinalizeTimestamps
            // to detect edits made while the run was going.
            var startedDate = DateTime.UtcNow;
            // PesId stays Guid.Empty if the first lookup throws, and CleanFail then records the
            // failure with that value.
            var PesId = Guid.Empty;
            string AnalysisCat = "Analysis";
            string AnalysisPhase = string.Empty;
            string AnalysisOperation = string.Empty;
            DateTime timestamp = DateTime.UtcNow;
            try
            {
                AnalysisPhase = "Initialize PES";
                AnalysisOperation = "Data Loading";
                // Read before the transaction opens, so the failure handler knows the PES even if
                // a later step fails; First throws for an unknown AnalysisFeatureId.
                PesId = repo.Get<AnalysisFeature>()
                    .Where(af => af.Id == AnalysisFeatureId)
                    .Select(af => af.FeatureId)
                    .First();

                // Writes issued through repo in this run are committed only at one of the two
                // CommitAsync calls below; a throw skips both.
                using (var trans = repo.BeginTransaction("analyze-feature"))
                {
                    // Taken first in the transaction, so no later read or delete in this run
                    // happens before the locks are held.
                    await RunAsyncTask(LockPesResults(projectId, PesId, repo), AnalysisCat, AnalysisPhase, AnalysisOperation, AnalysisFeatureId.ToString());

                    // Read under the row lock; FinalizeTimestamps compares against this value to
                    // tell whether the feature's AnalysisTimestamp changed during the run.
                    var analysisTimestampAtStart = repo.Get<AnalysisFeature>()
                        .Where(af => af.Id == AnalysisFeatureId)
                        .Select(af => af.Feature.AnalysisTimestamp)
                        .First();

                    var analysisFeature = await RunAsyncTask(QueryPesDetails(AnalysisFeatureId), AnalysisCat, AnalysisPhase, AnalysisOperation, AnalysisFeatureId.ToString());

                    // The analysis set's criteria drive every step; faces, cats and explosives of
                    // other criteria are ignored.
                    var criteria = analysisFeature.AnalysisSet.Criteria.Select(c => c.Criteria).ToList();
                    analysisFeature.StartedDate = startedDate;
                    PesId = analysisFeature.FeatureId;

                    // Verdicts and face admission are computed before anything is deleted. Both
                    // are passed to the spatial and engine phases, so the same faces are skipped
                    // throughout.
                    var pesVerdicts = EvaluatePesVerdicts(analysisFeature.Feature, criteria);
                    var (analyzedFaceIds, faceErrors) = EvaluateFaces(analysisFeature, criteria);

                    AnalysisOperation = "Clear Old Results";
                    // Deletes this PES's rows from all four result tables, including its old
                    // errors, so the errors written later in this run are the only ones left.
                    await RunAsyncTask(ClearOldResults(analysisFeature.FeatureId, repo), AnalysisCat, AnalysisPhase, AnalysisOperation, analysisFeature.FeatureId.ToString());

                    if (spatialOnly)
                    {
                        // A spatial-only run clears AnalysisTimestamp now, inside the transaction,
                        // and FinalizeTimestamps does not set it again on this path.
                        await RunAsyncTask(ResetAnalysisTimestamp(analysisFeature.FeatureId, repo), AnalysisCat, AnalysisPhase, AnalysisOperation, analysisFeature.FeatureId.ToString());
                    }

                    AnalysisPhase = "Spatial Analysis";
                    AnalysisOperation = "Processing";
                    // The spatial step completes synchronously, so reading Result here does not
                    // block on outstanding work.
                    var (encumberanceResults, spatialErrors) = RunAsyncTask(RunSpatialAnalysis(analysisFeature, criteria, pesVerdicts, analyzedFaceIds, repo, gFactory), AnalysisCat, AnalysisPhase, AnalysisOperation,
                    analysisFeature.FeatureId.ToString()).Result;
                    // Verdict errors and face errors join the spatial errors, so all of them are
                    // written in one bulk insert.
                    spatialErrors.AddRange(BuildPesVerdictErrors(analysisFeature, pesVerdicts));
                    spatialErrors.AddRange(faceErrors);
                    AnalysisOperation = "Saving";
                    // These rows must exist before RunPesEsAnalysis, which reads them back from
                    // the repository to build its calculations.
                    await RunAsyncTask(WriteSpatialResults(encumberanceResults, analysisFeature, BulkInserter, AnalysisOptions.BatchInsertSize), 
                        AnalysisCat, AnalysisPhase, AnalysisOperation, AnalysisFeatureId.ToString());

                    AnalysisOperation = "Saving Errors";
                    await RunAsyncTask(WriteErrorResults(spatialErrors, BulkInserter, AnalysisOptions.BatchInsertSize), 
                        AnalysisCat, AnalysisPhase, AnalysisOperation, AnalysisFeatureId.ToString());

                    // Spatial-only: finalizing sets only FinishedDate, then the run commits and
                    // returns.
                    if (spatialOnly)
                    {
                        AnalysisPhase = "Done";
                        AnalysisOperation = "Finalize";
                        timestamp = DateTime.UtcNow;
                        await RunAsyncTask(FinalizeTimestamps(analysisFeature, timestamp, repo, spatialOnly: true), AnalysisCat, AnalysisPhase, AnalysisOperation, analysisFeature.FeatureId.ToString());
                        await trans.CommitAsync();
                        return timestamp;
                    }

                    AnalysisPhase = "QD Analysis";
                    AnalysisOperation = "PesEs Analysis";

                    // The two engine calls run one after the other; if either fails, the run ends
                    // before any engine result is saved.
                    var pesEsResults = await RunAsyncTask(RunPesEsAnalysis(analysisFeature, criteria, pesVerdicts, analyzedFaceIds, analysisFeature.AnalysisSet.AnalysisDefaultValues, repo), AnalysisCat, AnalysisPhase,
                        AnalysisOperation, analysisFeature.FeatureId.ToString());

                    AnalysisOperation = "EsQd Analysis";
                    var esQdResults = await RunAsyncTask(RunPlanningAnalysis(analysisFeature, criteria, pesVerdicts, analyzedFaceIds, analysisFeature.AnalysisSet.AnalysisDefaultValues, repo), AnalysisCat, AnalysisPhase,
                        AnalysisOperation, analysisFeature.FeatureId.ToString());

                    AnalysisPhase = "Outputing Results";
                    AnalysisOperation = "PesEs";
                    await RunAsyncTask(WritePesEsResults(pesEsResults, analysisFeature, BulkInserter, AnalysisOptions.BatchInsertSize), AnalysisCat, AnalysisPhase,
                        AnalysisOperation, analysisFeature.FeatureId.ToString());

                    AnalysisOperation = "EsQd";
                    await RunAsyncTask(WritePlanningResults(esQdResults, analysisFeature, BulkInserter, AnalysisOptions.BatchInsertSize), AnalysisCat, AnalysisPhase,
                        AnalysisOperation, analysisFeature.FeatureId.ToString());

                    AnalysisOperation = "Errors";
                    // Engine errors from both result sets are mapped in one pass, so an identical
                    // error raised by PES-ES and by planning results ends up in one row.
                    await RunAsyncTask(WriteErrorResults(esQdResults.Concat(pesEsResults).ToList(), analysisFeature, BulkInserter, AnalysisOptions.BatchInsertSize, repo), AnalysisCat, AnalysisPhase,
                       AnalysisOperation, analysisFeature.FeatureId.ToString());

                    AnalysisPhase = "Done";
                    AnalysisOperation = "Finalize";
                    // The same timestamp goes into AnalysisTimestamp, FinishedDate and the return
                    // value.
                    timestamp = DateTime.UtcNow;

                    // Passes the start values so the feature is stamped only if it was not changed
                    // during the run; the rows written earlier are committed either way.
                    await RunAsyncTask(FinalizeTimestamps(analysisFeature, timestamp, repo, analysisTimestampAtStart: analysisTimestampAtStart, startedDate: startedDate), AnalysisCat, AnalysisPhase, AnalysisOperation, analysisFeature.FeatureId.ToString());

                    await trans.CommitAsync();
                    return timestamp;
                }
            }
            catch (Exception ex)
            {
                // The message records the phase and operation last set, the analysis id and the
                // UTC time. The using block has already disposed the uncommitted transaction by
                // the time this catch runs.
                var now = DateTime.UtcNow;
                var failMsg = $"Unable to complete process '{AnalysisPhase + "." + AnalysisOperation}' for analysis {AnalysisFeatureId}. at {now.ToLongDateString()} {now.ToLongTimeString()} UTC.";
                Logger.LogError(ex, failMsg);

                try
                {
                    // Recording the failure is itself guarded, so an error there is logged and the
                    // method still returns null.
                    await CleanFail(AnalysisFeatureId, projectId, PesId, failMsg);
                }
                catch (Exception failLogEx)
                {
                    Logger.LogError(failLogEx, "Unable to record the failure of analysis {AnalysisFeatureId}.", AnalysisFeatureId);
                }

                return null;
            }
        }

        /// <summary>
        /// The failure row ties the message to the analysis feature id, the project and the PES;
        /// when the PES lookup failed, PesId is Guid.Empty.
        /// </summary>
        private async Task CleanFail(int AnalysisFeatureId, Guid projectId, Guid PesId, string msg)
        {
            // The rows the failed run left tracked are dropped, so only the failure row is saved.
            repo.ClearChangeTracker();
            await repo.AddAsync(new AnalysisError { FeatureId = AnalysisFeatureId, Message = msg, ProjectId = projectId, PesId = PesId });
            await repo.SaveChangesAsync();
        }

        /// <summary>
        /// Awaits a task that is already running and records the span from this call to the task's
        /// completion under the given names. In AnalyzeFeature those names are always the category,
        /// phase, operation and an id.
        /// </summary>
        private async Task<T> RunAsyncTask<T>(Task<T> theTask, params string[] ProcessName)
        {
            DateTime tStart = DateTime.UtcNow;
            var returnObject = await theTask;
            DateTime tEnd = DateTime.UtcNow;
            ProcessStats.Add(tStart, tEnd, ProcessName);
            return returnObject;
        }

        /// <summary>
        /// Same timing for tasks without a result.
        /// </summary>
        private async Task RunAsyncTask(Task theTask, params string[] ProcessName)
        {
            DateTime tStart = DateTime.UtcNow;
            await theTask;
            DateTime tEnd = DateTime.UtcNow;
            ProcessStats.Add(tStart, tEnd, ProcessName);
        }

        /// <summary>
        /// Sets the analysis feature's FinishedDate and, unless spatialOnly, conditionally sets the
        /// map feature's AnalysisTimestamp. Returns the rows changed: 2 when both updates hit, and
        /// 1 when the feature's condition fails or the run is spatial only.
        /// </summary>
        private static async Task<int> FinalizeTimestamps(AnalysisFeature analysisFeature, DateTime timestamp, ITorridorRepository repo, bool spatialOnly = false, DateTime? analysisTimestampAtStart = null, DateTime? startedDate = null)
        {
            int rowsAffected = 0;

            if (!spatialOnly)
            {
                // Stamp the feature only if it was not touched while the analysis ran: either its
                // analysis timestamp is still the one read at the start, or it had none and was not
                // edited after the run started. An edited feature keeps its null AnalysisTimestamp.
                var timestampConditionWithoutEdit = analysisTimestampAtStart.HasValue
                    ? "\"AnalysisTimestamp\" = {2}"
                    : "\"AnalysisTimestamp\" is null and coalesce(\"AnalysisEditTimestamp\", \"EditTimestamp\", {3}) <= {3}";
                // The {n} placeholders are filled from the parameters by position, and {2} is
                // passed even when the condition text does not use it. Worked case: a run starts
                // at 10:00 with no earlier timestamp. A feature whose AnalysisEditTimestamp is
                // 10:05 fails 10:05 <= 10:00 and is not stamped, while a feature with no edit
                // timestamps coalesces to 10:00 and is stamped. With a start value, any other
                // AnalysisTimestamp fails the equality.
                rowsAffected += await repo.ExecuteSql(
                    "update \"MapFeatures\" set \"AnalysisTimestamp\" = {0} where \"Id\" = {1} and " + timestampConditionWithoutEdit,
                    parameters: new object[] { timestamp, analysisFeature.FeatureId, analysisTimestampAtStart ?? timestamp, startedDate ?? timestamp });
            }

            // FinishedDate is set on every path that reaches finalization, spatial only or not.
            rowsAffected += await repo.ExecuteSql(
                "update \"AnalysisFeatures\" set \"FinishedDate\" = {0} where \"Id\" = {1}",
                parameters: new object[] { timestamp, analysisFeature.Id });

            return rowsAffected;
        }

        /// <summary>
        /// Maps the engine's PES-ES results to rows and bulk-inserts them into
        /// PesEsCalculationResults, filling the listed columns.
        /// </summary>
        private static Task<int> WritePesEsResults(List<Torridor.Business.DTO.Criteria.Calculation> pesEsResults, AnalysisFeature analysisFeature, IBulkInsert bulkInserter, int BatchSize)
        {
            // ToArray runs the lazy mapping once, so its parse failures throw here, inside the
            // caller's try.
            var dbResults = MapPesEsResults(pesEsResults, analysisFeature).ToArray();

            bulkInserter.BulkInsert(dbResults, BatchSize, "PesEsCalculationResults",
                "Id",
                "AnalysisTimestamp",
                "Selected",
                "FeatureId",
                "EncumberanceId",
                "SitedHzdId",
                "Name",
                "Value",
                "Units",
                "IsViolation",
                "Shape",
                "DimensionLine",
                "DimensionLinePosition",
                "DimensionText",
                "DimensionTextPosition",
                "ExposureType",
                "PesId",
                "ProjectId",
                "EsAnalysisCode",
                "PesAnalysisCode",
                "CriteriaVersion",
                "GoverningCriteria");

            return Task.FromResult(dbResults.Length);
        }

        /// <summary>
        /// Planning counterpart of WritePesEsResults; its rows carry PlanningEs and PesFaceId
        /// instead of an encumberance id.
        /// </summary>
        private static Task<int> WritePlanningResults(List<Torridor.Business.DTO.Criteria.Calculation> planningResults, AnalysisFeature analysisFeature, IBulkInsert bulkInserter, int BatchSize)
        {
            var dbResults = MapPlanningResults(planningResults, analysisFeature).ToArray();

            bulkInserter.BulkInsert(dbResults, BatchSize, "PlanningCalculationResults",
                "Id",
                "PlanningEs",
                "PesFaceId",
                "AnalysisTimestamp",
                "Selected",
                "FeatureId",
                "SitedHzdId",
                "Name",
                "Value",
                "Units",
                "IsViolation",
                "Shape",
                "DimensionLine",
                "DimensionLinePosition",
                "DimensionText",
                "DimensionTextPosition",
                "ExposureType",
                "PesId",
                "ProjectId",
                "EsAnalysisCode",
                "PesAnalysisCode",
                "CriteriaVersion",
                "GoverningCriteria");

            return Task.FromResult(dbResults.Length);
        }

        /// <summary>
        /// Insert analysis errors that are already in entity form (for example, those
        /// with <see cref="AnalysisError.AffectedEsIds"/>) directly, without the
        /// ES id resolution the DTO overload performs.
        /// </summary>
        private static Task<int> WriteErrorResults(List<AnalysisError> errors, IBulkInsert bulkInserter, int BatchSize)
        {
            // A null or empty list returns 0 without calling the inserter.
            if (errors == null || errors.Count == 0)
            {
                return Task.FromResult(0);
            }

            bulkInserter.BulkInsert(errors.ToArray(), BatchSize, "AnalysisErrors",
                "Id",
                "FeatureId",
                "Message",
                "Checked",
                "Criteria",
                "EsId",
                "AffectedEsIds",
                "Occurrences",
                "PesId",
                "ProjectId");

            return Task.FromResult(errors.Count);
        }

        /// <summary>
        /// Maps engine errors from the given results, resolving ES ids from stored encumberances,
        /// then inserts them even when the mapped set is empty.
        /// </summary>
        private static Task<int> WriteErrorResults(List<Torridor.Business.DTO.Criteria.Calculation> allResults, AnalysisFeature analysisFeature, IBulkInsert bulkInserter, int BatchSize, ITorridorRepository repo)
        {
            var dbResults = MapErrorResults(allResults, analysisFeature, repo).ToArray();

            bulkInserter.BulkInsert(dbResults, BatchSize, "AnalysisErrors",
                "Id",
                "FeatureId",
                "Message",
                "Checked",
                "Criteria",
                "EsId",
                "AffectedEsIds",
                "Occurrences",
                "PesId",
                "ProjectId");

            return Task.FromResult(dbResults.Length);
        }

        /// <summary>
        /// Bulk-inserts the pairs RunSpatialAnalysis produced; the returned count is the list size,
        /// which is 0 for a feature with no pairs.
        /// </summary>
        private static Task<int> WriteSpatialResults(List<EncumberanceResult> encumberanceResults, AnalysisFeature analysisFeature, IBulkInsert bulkInserter, int BatchSize)
        {
            bulkInserter.BulkInsert(encumberanceResults, BatchSize, "EncumberanceResults",
                "Id",
                "FeatureId",
                "PesFaceId",
                "EsFaceId",
                "MeasurementLine",
                "PesEsDistance",
                "AnalysisTimestamp",
                "Selected",
                "PesId",
                "ProjectId");

            return Task.FromResult(encumberanceResults.Count);
        }

        /// <summary>
        /// Takes the two locks the run holds until its transaction ends. The first is a shared,
        /// transaction-level advisory lock keyed by the project: runs in the same project can hold
        /// it together, while a session asking for the exclusive form of the same key waits. The
        /// second is a row lock on the PES feature, so two analyses of the same feature run one
        /// after the other. Both calls use a timeout argument of 300.
        /// </summary>
        private static async Task<int> LockPesResults(Guid projectId, Guid PesId, ITorridorRepository repo)
        {
            // hashtext turns the project id text into an integer so that it can serve as the
            // second key of the lock.
            await repo.ExecuteSqlWithTimeout("select pg_advisory_xact_lock_shared(408, hashtext({0}::text))", 300, projectId);
            await repo.ExecuteSqlWithTimeout("select 1 from \"MapFeatures\" where \"Id\" = {0} for no key update", 300, PesId);

            return 0;
        }

        /// <summary>
        /// Sets the PES feature's AnalysisTimestamp to null; only spatial-only runs call it.
        /// </summary>
        private static Task<int> ResetAnalysisTimestamp(Guid PesId, ITorridorRepository repo)
        {
            return repo.ExecuteSql(
                "update \"MapFeatures\" set \"AnalysisTimestamp\" = null where \"Id\" = {0}",
                parameters: new object[] { PesId });
        }

        /// <summary>
        /// Deletes this PES's rows from the four result tables and returns the total number
        /// removed. The calculation tables are cleared before EncumberanceResults, whose ids the
        /// PES-ES rows carry, and the errors go last.
        /// </summary>
        private static async Task<int> ClearOldResults(Guid PesId, ITorridorRepository repo)
        {
            int RowsEffected = 0;
            RowsEffected += await repo.ExecuteSqlWithTimeout("delete from \"PlanningCalculationResults\" where \"PesId\" = {0}", 300, parameters: new object[] { PesId });
            RowsEffected += await repo.ExecuteSqlWithTimeout("delete from \"PesEsCalculationResults\" where \"PesId\" = {0}", 300, parameters:new object[] { PesId });
            RowsEffected += await repo.ExecuteSqlWithTimeout("delete from \"EncumberanceResults\" where \"PesId\" = {0}", 300, parameters: new object[] { PesId });
            RowsEffected += await repo.ExecuteSqlWithTimeout("delete from \"AnalysisErrors\" where \"PesId\" = {0}", 300, parameters: new object[] { PesId });
            return RowsEffected;
        }
    
        /// <summary>
        /// For each criteria, asks the criteria dictionary whether the feature is a PES, using the
        /// feature's non-blank cats, and logs the outcome. The returned dictionary is read by
        /// IsPesFor and BuildPesVerdictErrors. Only NotPes turns analysis off for a criteria;
        /// UnknownCat and UnknownCriteria only log.
        /// </summary>
        private Dictionary<string, Torridor.Business.Services.PesVerdict> EvaluatePesVerdicts(MapFeature feature, IEnumerable<string> criteriaList)
        {
            var verdicts = new Dictionary<string, Torridor.Business.Services.PesVerdict>();
            // Duplicates and empty names are dropped, so each criteria is evaluated once; a null
            // list gives an empty result.
            foreach (var criteria in (criteriaList ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                var cats = (feature.Cats ?? new List<FeatureCat>())
                    .Where(c => c.Criteria == criteria)
                    .Select(c => c.Cat)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .ToList();
                var verdict = CriteriaDictionary.EvaluatePes(criteria, cats);
                verdicts[criteria] = verdict;
                switch (verdict)
                {
                    case Business.Services.PesVerdict.NotPes:
                        Logger?.LogDebug("Feature {FeatureId} is not a PES under criteria {Criteria}; PES-side analysis skipped for that criteria.", feature.Id, criteria);
                        break;
                    case Business.Services.PesVerdict.UnknownCat:
                        // UnknownCat with no cats at all is logged at debug level. Unrecognized
                        // cats log a warning that names up to three of them, each passed through
                        // SafeCode.
                        if (cats.Count == 0)
                        {
                            Logger?.LogDebug("Feature {FeatureId} has no cat for criteria {Criteria}; PES guard cannot apply, analysis runs unchanged.", feature.Id, criteria);
                        }
                        else
                        {
                            Logger?.LogWarning("Feature {FeatureId} has cat(s) {Cats} for criteria {Criteria} that the criteria dictionary does not recognize; analyzing it as a PES and leaving the engine to report.", feature.Id, string.Join(", ", cats.Take(3).Select(SafeCode)), criteria);
                        }
                        break;
                    case Business.Services.PesVerdict.UnknownCriteria:
                        Logger?.LogDebug("Criteria {Criteria} is not in the loaded criteria dictionary; PES guard disabled for feature {FeatureId}.", criteria, feature.Id);
                        break;
                }
            }
            return verdicts;
        }

        /// <summary>
        /// True unless a NotPes verdict is stored for the criteria: a null dictionary, an empty
        /// criteria and a criteria with no verdict all count as PES. With {A: NotPes, B:
        /// UnknownCat}, A gives false while B and an absent C give true.
        /// </summary>
        private static bool IsPesFor(Dictionary<string, Torridor.Business.Services.PesVerdict> pesVerdicts, string criteria) =>
            pesVerdicts == null
            || string.IsNullOrEmpty(criteria)
            || !pesVerdicts.TryGetValue(criteria, out var verdict)
            || verdict != Torridor.Business.Services.PesVerdict.NotPes;

        /// <summary>
        /// Turns NotPes verdicts into customer errors, but only for a criteria under which the
        /// feature has at least one sited explosive; a NotPes criteria without explosives yields
        /// nothing.
        /// </summary>
        private static List<AnalysisError> BuildPesVerdictErrors(AnalysisFeature analysisFeature, Dictionary<string, Torridor.Business.Services.PesVerdict> pesVerdicts)
        {
            var errors = new List<AnalysisError>();
            var feature = analysisFeature.Feature;
            foreach (var (criteria, verdict) in pesVerdicts)
            {
                if (verdict != Torridor.Business.Services.PesVerdict.NotPes)
                {
                    continue;
                }
                var explosiveCount = (feature.Explosives ?? new List<SitedExplosive>()).Count(e => e.Criteria == criteria);
                if (explosiveCount == 0)
                {
                    continue;
                }
                // Up to three distinct sanitized cats are listed. One explosive under criteria X
                // with cat "ABC" gives "...type (ABC) is not a PES type, but 1 explosive is sited
                // under X."
                var cats = (feature.Cats ?? new List<FeatureCat>())
                    .Where(c => c.Criteria == criteria)
                    .Select(c => SafeCode(c.Cat))
                    .Distinct()
                    .Take(3)
                    .ToList();
                var safeCriteria = SafeCode(criteria);
                errors.Add(new AnalysisError
                {
                    FeatureId = analysisFeature.Id,
                    ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                    PesId = feature.Id,
                    EsId = null,
                    Criteria = criteria,
                    Checked = false,
                    Occurrences = 1,
                    Message = $"PES analysis skipped: this facility's {safeCriteria} type ({string.Join(", ", cats)}) "
                        + $"is not a PES type, but {explosiveCount} explosive{(explosiveCount == 1 ? " is" : "s are")} sited under {safeCriteria}. "
                        + $"Give it a PES type for {safeCriteria}, or remove its {safeCriteria} explosives, then re-run analysis.",
                });
            }
            return errors;
        }

        /// <summary>
        /// A cat may come from imported file content, so it is capped, ellipsized, and stripped
        /// of control characters before it reaches the customer-readable analysis errors.
        /// </summary>
        private static string SafeCode(string code)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }
            var sanitized = new string(code.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            // A 40-character cat keeps its first 32 characters plus one ellipsis character, 33 in
            // all; 32 or fewer pass unchanged after trimming.
            return sanitized.Length > 32 ? sanitized.Substring(0, 32) + "\u2026" : sanitized;
        }

        /// <summary>
        /// Customer-readable reason a face was left out of the analysis: it has no analysis side,
        /// or its side is not a side of the facility's type. The subject and reason share a
        /// sentence, so the reason supplies the "was not analyzed" half.
        /// </summary>
        private static string SideSkipMessage(string subject, string faceName, FeatureFace.FacilityFaceType faceType, FaceApplicability.SideCheck side)
        {
            // Any side value other than NoSide gets the second reason.
            var reason = side == FaceApplicability.SideCheck.NoSide
                ? "it has no analysis side"
                : "its analysis side is not a side of this facility's type";
            // Default faces are told to save the facility so its sides are rebuilt; other face
            // types are pointed to Analyze As. Example: "Face 'North' was not analyzed: it has no
            // analysis side (choose Analyze As)."
            var remedy = faceType == FeatureFace.FacilityFaceType.Default
                ? "edit and save the facility so its sides are rebuilt from the criteria"
                : "choose Analyze As";
            return $"{subject} '{SafeName(faceName)}' was not analyzed: {reason} ({remedy}).";
        }

        /// <summary>
        /// Names may come from file imports, so they are capped, ellipsized, and stripped of
        /// control characters before reaching the customer-readable analysis errors.
        /// </summary>
        private static string SafeName(string name)
        {
            // Blank names, including whitespace-only ones, read as "(unnamed)".
            if (string.IsNullOrWhiteSpace(name))
            {
                return "(unnamed)";
            }
            var sanitized = new string(name.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            // Same cap as SafeCode, but at 64 characters.
            return sanitized.Length > 64 ? sanitized.Substring(0, 64) + "\u2026" : sanitized;
        }

        /// <summary>
        /// Loads an analysis feature with its set's criteria and the PES feature's faces, cats,
        /// attributes, explosives with their attributes, and PES relations. First throws for an
        /// unknown id, and the result comes back as a completed task.
        /// </summary>
        private Task<AnalysisFeature> QueryPesDetails(int AnalysisFeatureId)
        {
            return Task.FromResult(repo.Get<AnalysisFeature>("AnalysisSet.Criteria", "Feature.Faces", "Feature.Cats", "Feature.Attributes", "Feature.Explosives.Attributes", "Feature.RelationsAsPes")
                .First(af => af.Id == AnalysisFeatureId));
        }

        /// <summary>
        /// Turns one engine distance into a result shape: the PES feature's shape grown by that
        /// distance and cut to the face's crown. Returns null when the value does not parse or the
        /// units are neither "ft" nor "m".
        /// </summary>
        private static NetTopologySuite.Geometries.Geometry evalResultArc(MapFeature feature, FeatureFace featureFace, string explosiveResultValue, string explosiveResultUnits)
        {
            double TempRadius;
            // Parsing uses the invariant culture and allows thousands separators, so "1,250" reads
            // as 1250.
            if (double.TryParse(explosiveResultValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out TempRadius))
            {
                switch (explosiveResultUnits)
                {
                    case "ft":
                        // Feet are converted to meters before buffering; meter values are used as
                        // given.
                        return createArc(feature.Shape, featureFace, Torridor.Common.Units.FeetUnits.Default.ToMeters(TempRadius));
                    case "m":
                        return createArc(feature.Shape, featureFace, TempRadius);
                    default:
                        return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An ES face candidate resolved against its feature's side scheme.
        /// <paramref name="Side"/> comes from <c>FaceApplicability.CheckSide</c>; <c>Unchecked</c>
        /// faces (no scheme known for the feature's criteria/type) stay analyzable, while faces
        /// that cannot be sent are reported instead of paired.
        /// </summary>
        private record EsFaceCandidate(System.Guid Id, System.Guid ParentFeatureId, string Name,
            FeatureFace.FacilityFaceType FaceType,
            NetTopologySuite.Geometries.Geometry FaceShape, NetTopologySuite.Geometries.Geometry CrownShape,
            FaceApplicability.SideCheck Side)
        {
            /// <summary>
            /// Delegates to FaceApplicability.CanSend, so which side results count as sendable is
            /// decided there.
            /// </summary>
            public bool Sendable => FaceApplicability.CanSend(this.Side);
        }

        /// <summary>
        /// Null, empty and valid geometry is returned unchanged. Invalid geometry is repaired by
        /// GeometryFixer, or by Buffer(0) if GeometryFixer throws. It is an instance method only
        /// because it logs.
        /// </summary>
        private NetTopologySuite.Geometries.Geometry SanitizeForOverlay(NetTopologySuite.Geometries.Geometry g)
        {
            if (g == null || g.IsEmpty || g.IsValid) return g;
            try { return GeometryFixer.Fix(g); }
            catch (Exception ex) { Logger?.LogWarning(ex, "GeometryFixer.Fix failed; falling back to Buffer(0)"); return g.Buffer(0); }
        }

        /// <summary>
        /// Intersection test that repairs both sides first. A TopologyException records a pair
        /// error and answers false, so the ES face is treated as not touching; other exceptions
        /// reach the per-PES-face catch in RunSpatialAnalysis.
        /// </summary>
        private bool SafeIntersects(Geometry a, Geometry b, System.Guid esFaceId, System.Guid esFeatureId, FeatureFace pesFace, AnalysisFeature analysisFeature, List<AnalysisError> errors)
        {
            try { return SanitizeForOverlay(a).Intersects(SanitizeForOverlay(b)); }
            catch (NetTopologySuite.Geometries.TopologyException ex)
            {
                Logger.LogError(ex,
                    "Intersects predicate failed for esFace {EsFaceId} / pesFace {PesFaceId}; aWkt: {AWkt}; bWkt: {BWkt}",
                    esFaceId, pesFace.Id, a?.AsText(), b?.AsText());
                errors.Add(new AnalysisError
                {
                    FeatureId = analysisFeature.Id,
                    ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                    PesId = pesFace.ParentFeatureId,
                    EsId = esFeatureId,
                    Criteria = pesFace.Criteria,
                    Message = $"Spatial analysis pair skipped: Intersects predicate failed between this PES (face {pesFace.Id}) and ES face {esFaceId} (parent feature {esFeatureId}). Reason: {ex.Message}",
                });
                return false;
            }
        }
        /// <summary>
        /// Buffers the whole feature shape, not just the face, by the distance, then limits the arc
        /// to the face's crown when it has one; with no crown the full buffer is returned.
        /// </summary>
        private static NetTopologySuite.Geometries.Geometry createArc(NetTopologySuite.Geometries.Geometry featureShape, FeatureFace Face, double mapDistance)
        {
            var arc = featureShape.Buffer(mapDistance);
            if (Face.CrownShape == null)
            {
                return arc;
            }

            return arc.Intersection(Face.CrownShape);
        }

        /// <summary>
        /// Turns engine errors into AnalysisError rows, one per distinct criteria and message. Two
        /// sources feed it: the error trees the engine attaches to each analysis, and explosive
        /// results that came back without a value, which MapPesEsResults and MapPlanningResults
        /// skip. ES ids are resolved only for PES-ES results.
        /// </summary>
        private static IEnumerable<AnalysisError> MapErrorResults(List<Torridor.Business.DTO.Criteria.Calculation> calcResults, AnalysisFeature analysisFeature, ITorridorRepository repo)
        {
            // Only integer ids are encumberance ids. Planning calculations carry face Guids, which
            // fail TryParse and so never get an ES.
            var encumberanceIds = calcResults
                .Select(c => int.TryParse(c.id, out var encId) ? encId : (int?)null)
                .Where(encId => encId.HasValue)
                .Select(encId => encId.Value)
                .ToList();

            // The query is skipped when there are no integer ids. Otherwise each id's text maps to
            // the ES feature of its encumberance, keyed by string to match result.id.
            var esByCalcId = encumberanceIds.Count == 0
                ? new Dictionary<string, Guid>()
                : repo.Get<EncumberanceResult>("EsFace")
                    .Where(e => encumberanceIds.Contains(e.Id))
                    .ToDictionary(e => e.Id.ToString(), e => e.EsFace.ParentFeatureId);

            // Each engine error becomes a row with this analysis feature, the criteria and the
            // flattened cause text; the ES id is filled only when the calculation id maps to a
            // stored encumberance.
            var dbResults = calcResults.SelectMany(result => result.analysis
                .Where(analysis => analysis.errors != null)
                .SelectMany(analysis => analysis.errors.Select(error => new AnalysisError
                {
                    FeatureId = analysisFeature.Id,
                    Criteria = analysis.critID,
                    Message = FlattenCauseMessages(error),
                    Checked = false,
                    EsId = result.id != null && esByCalcId.TryGetValue(result.id, out var esId) ? esId : null,
                    ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                    PesId = analysisFeature.Feature.Id
                })))
                .Concat(calcResults.SelectMany(result => result.analysis
                    .SelectMany(analysis => analysis.explosives
                        .Where(explosive => explosive.results != null)
                        .SelectMany(explosive => explosive.results
                            .Where(r => r.value == null)
                            .Select(explosiveResult => new AnalysisError
                            {
                                FeatureId = analysisFeature.Id,
                                Criteria = analysis.critID,
                                Message = "Unexpected QD Engine Result: " + String.Join("; ", explosiveResult.analysisPath),
                                Checked = false,
                                EsId = result.id != null && esByCalcId.TryGetValue(result.id, out var esId) ? esId : null,
                                ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                PesId = analysisFeature.Feature.Id
                            })))))
                // Identical (Criteria, Message) errors are stored as one row, with a count of how
                // many times they occurred.
                .GroupBy(e => (e.Criteria, e.Message))
                .Select(g =>
                {
                    // Worked cases for one criteria and message: EsIds A, A, B give one row with
                    // EsId null, AffectedEsIds [A, B] and Occurrences 3. EsIds A and null give
                    // EsId null and AffectedEsIds [A]. All null gives no ids at all.
                    var first = g.First();
                    var uniqueEsIds = g.Select(e => e.EsId).Distinct().ToList();
                    // With one distinct ES per error, its EsId stays. With several, EsId is cleared
                    // and the distinct known ids move into AffectedEsIds instead of being discarded;
                    // errors identical in criteria and message but raised by different ES features
                    // must not collapse into one feature's id.
                    first.EsId = uniqueEsIds.Count == 1 ? uniqueEsIds[0] : null;
                    var knownEsIds = uniqueEsIds.Where(id => id.HasValue).Select(id => id.Value).ToArray();
                    first.AffectedEsIds = first.EsId == null && knownEsIds.Length > 0 ? knownEsIds : null;
                    // The group's first row is reused and returned; the others survive only as its
                    // count and ids.
                    first.Occurrences = g.Count();
                    return first;
                });

            return dbResults;
        }

        /// <summary>
        /// Flatten the QD engine's cause tree into a single informative message string. Each node
        /// in the tree carries its own <c>Message</c>; child nodes are the failed branches that
        /// led to the root cause. Every distinct, non-empty message along the tree is joined;
        /// duplicates are removed because the engine often repeats the same message at multiple levels.
        /// </summary>
        private static string FlattenCauseMessages(Torridor.Business.DTO.Criteria.Cause error)
        {
            // Messages are gathered depth-first, parent before children, each trimmed; blank ones
            // are skipped.
            var messages = new List<string>();
            void Walk(Torridor.Business.DTO.Criteria.Cause cause)
            {
                if (cause == null)
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(cause.message))
                {
                    messages.Add(cause.message.Trim());
                }
                if (cause.cause != null)
                {
                    foreach (var child in cause.cause)
                    {
                        Walk(child);
                    }
                }
            }
            Walk(error);
            // Repeated texts appear once. A root "Limit exceeded" with children "Too close" and
            // "Limit exceeded" yields the two distinct texts joined by a space.
            return string.Join(" ", messages.Distinct());
        }
        /// <summary>
        /// Turns engine PES-ES results into rows, one per explosive result that has a value;
        /// results without a value become errors in MapErrorResults instead. The result id is
        /// parsed as the encumberance id and the explosive's clientId as the sited explosive Guid,
        /// so ids of any other form throw. The mapping is lazy and does nothing until the caller
        /// enumerates it.
        /// </summary>
        private static IEnumerable<PesEsCalculationResult> MapPesEsResults(IEnumerable<Torridor.Business.DTO.Criteria.Calculation> pesEsResults, AnalysisFeature analysisFeature)
        {
            var dbResults = pesEsResults.SelectMany(result => result.analysis
                     .SelectMany(analysis => analysis.explosives
                     .Where(explosive => explosive.results != null)
                     .SelectMany(explosive => explosive.results
                        .Where(r => r.value != null)
                        .Select(explosiveResult => {
                            var dbResult = new PesEsCalculationResult()
                            {
                                FeatureId = analysisFeature.Id,
                                EncumberanceiD = int.Parse(result.id),
                                AnalysisTimestamp = DateTime.UtcNow,
                                CriteriaVersion = explosiveResult.criteriaVersion,
                                GoverningCriteria = explosiveResult.governingCriteria,
                                IsViolation = explosiveResult.is_violation,
                                ExposureType = explosiveResult.exposure_type,
                                Name = explosiveResult.id,
                                PesAnalysisCode = analysis.pes.analysis_code,
                                EsAnalysisCode = analysis.es.analysis_code,
                                SitedHzdId = System.Guid.Parse(explosive.clientId),
                                Units = explosiveResult.units,
                                Value = explosiveResult.value,
                                AnalysisPath = explosiveResult.analysisPath,
                                PESAnalysisPath = analysis.pes.analysisPath,
                                ESAnalysisPath = analysis.es.analysisPath,
                                CriteriaPath = explosiveResult.criteriaPath,
                                ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                PesId = analysisFeature.Feature.Id
                            };

                            // This finds the PES face whose in-memory encumberance list holds this
                            // id: RunSpatialAnalysis sets EncumberancesAsPes in a run. In
                            // GetAnalysisTextDetails no face may hold it, and the row then gets no
                            // shape, which the text details do not use.
                            var encumberanceFace = analysisFeature.Feature.Faces.FirstOrDefault(f => f.EncumberancesAsPes != null && f.EncumberancesAsPes.Any(e => e.Id == dbResult.EncumberanceiD));
                            // When a face is found, the row gets its arc from evalResultArc. The
                            // shape is null when no face holds the id, or when the value or units
                            // cannot be turned into an arc.
                            dbResult.Shape = encumberanceFace == null ? null : evalResultArc(analysisFeature.Feature, encumberanceFace, explosiveResult.value, explosiveResult.units);
                            return dbResult; 
                        })
                        )
                ));
            return dbResults;
        }

        /// <summary>
        /// Turns engine planning results into rows, skipping results without a value and those
        /// whose id ends in "dq". IsViolation is always false for planning rows, and the result id
        /// is parsed as the PES face Guid that RunPlanningAnalysis sent.
        /// </summary>
        private static IEnumerable<PlanningCalculationResult> MapPlanningResults(IEnumerable<Torridor.Business.DTO.Criteria.Calculation> planningResults, AnalysisFeature analysisFeature)
        {
            var dbResults = planningResults.SelectMany(result => result.analysis
                     .SelectMany(analysis => analysis.explosives
                     .Where(explosive => explosive.results != null)
                     .SelectMany(explosive => explosive.results
                        .Where(r => r.value != null && !r.id.EndsWith("dq"))
                        .Select(explosiveResult => {
                            var dbResult = new PlanningCalculationResult()
                            {
                                FeatureId = analysisFeature.Id,
                                PesFaceId = System.Guid.Parse(result.id),
                                PlanningEs = analysis.es.type_code,
                                AnalysisTimestamp = DateTime.UtcNow,
                                CriteriaVersion = explosiveResult.criteriaVersion,
                                GoverningCriteria = explosiveResult.governingCriteria,
                                IsViolation = false,
                                ExposureType = explosiveResult.exposure_type,
                                PesAnalysisCode = analysis.pes.analysis_code,
                                EsAnalysisCode = analysis.es.analysis_code,
                                Name = explosiveResult.id,
                                SitedHzdId = System.Guid.Parse(explosive.clientId),
                                Units = explosiveResult.units,
                                Value = explosiveResult.value,
                                AnalysisPath = explosiveResult.analysisPath,
                                PESAnalysisPath = analysis.pes.analysisPath,
                                ESAnalysisPath = analysis.es.analysisPath,
                                CriteriaPath = explosiveResult.criteriaPath,
                                ProjectId = analysisFeature.AnalysisSet.HostProjectId,
                                PesId = analysisFeature.Feature.Id
                            };
                            // Unlike in the PES-ES mapper, the face is always looked up and an arc
                            // always attempted; First throws if the face is not on the loaded
                            // feature.
                            var encumberanceFace = analysisFeature.Feature.Faces.First(f => f.Id == dbResult.PesFaceId);
                            dbResult.Shape = evalResultArc(analysisFeature.Feature, encumberanceFace, explosiveResult.value, explosiveResult.units);
                            return dbResult;
                        })

                        )
                ));
            return dbResults;
        }
        /// <summary>
        /// Recovers the analysis, criteria, PES and ES paths for stored calculation rows without
        /// writing anything. The stored rows named in the request are loaded, and the engine calls
        /// are rerun for each analysis feature they belong to. Old and new rows are then matched,
        /// so each old row id receives the new paths. Only new rows named "req_dist" are matched,
        /// and unmatched stored rows produce no entry.
        /// </summary>
        public async Task<Business.DTO.Analysis.AnalysisTextResult> GetAnalysisTextDetails(Business.DTO.Analysis.AnalysisTextRequest Request)
        {
            var Result = new Business.DTO.Analysis.AnalysisTextResult()
            {
                ProjectId = Request.ProjectId,
                PesEsAnalysisTexts = new List<Business.DTO.Features.AnalysisTextDetails>(),
                PlanningAnalysisTexts = new List<Business.DTO.Features.AnalysisTextDetails>()
            };

            // Pes Es Details
            var dbOldPlanningResults = repo.Get<PlanningCalculationResult>("Feature")
                .Where(c => c.ProjectId == Request.ProjectId)
                .Where(c => Request.PlanningAnalysisIds.Contains(c.Id))
                .ToList();

            var dbOldPesEsResults = repo.Get<PesEsCalculationResult>("Feature")
                .Where(c => c.ProjectId == Request.ProjectId)
                .Where(c => Request.PesEsAnalysisIds.Contains(c.Id))
                .ToList();

            // Ids of the analysis features behind the requested rows, each handled once, whichever
            // table they came from.
            List<int> AnalyzePesIds = dbOldPesEsResults.Select(c => c.Feature.Id).Union(dbOldPlanningResults.Select(c => c.Feature.Id)).Distinct().ToList();
            // Uses the project's criteria, not the analysis set's, to choose what is recomputed.
            List<string> CriteriaList = repo.Get<Torridor.Business.DomainEntities.Projects.ProjectCriteria>()
                .Where(p => p.HostProjectId == Request.ProjectId)
                .Select(p => p.Criteria)
                .ToList();
            foreach (var pesId in AnalyzePesIds)
            {
                // Uses the same loading, verdict and face rules as AnalyzeFeature, so the
                // recomputed results cover the same faces; face warnings are not logged again.
                var analysisFeature = await QueryPesDetails(pesId);
                var pesVerdicts = EvaluatePesVerdicts(analysisFeature.Feature, CriteriaList);
                var analyzedFaceIds = EvaluateFaces(analysisFeature, CriteriaList, logWarnings: false).analyzedFaceIds;
                // RunPesEsAnalysis reads the encumberances currently stored for the feature, so
                // the text matches the last saved spatial run.
                var NewPesEsResults = await RunPesEsAnalysis(analysisFeature, CriteriaList, pesVerdicts, analyzedFaceIds, analysisFeature.AnalysisSet.AnalysisDefaultValues, repo);
                var NewPlanningResults = await RunPlanningAnalysis(analysisFeature, CriteriaList, pesVerdicts, analyzedFaceIds, analysisFeature.AnalysisSet.AnalysisDefaultValues, repo);

                // Mapped in memory only; these rows are never inserted.
                var pesEsResults = MapPesEsResults(NewPesEsResults, analysisFeature).ToArray();
                var planningResults = MapPlanningResults(NewPlanningResults, analysisFeature).ToArray();
                // Planning rows pair on sited explosive, PES face and planning ES type. An old row
                // matches each new req_dist row with the same three values, and is listed once per
                // match.
                Result.PlanningAnalysisTexts.AddRange(dbOldPlanningResults
                    .Where(o => o.FeatureId == pesId)
                    .Join(planningResults.Where(c => c.Name == "req_dist"),
                    o => new { o.SitedHzdId, o.PesFaceId, o.PlanningEs },
                    n => new { n.SitedHzdId, n.PesFaceId, n.PlanningEs },
                    (o, n) => new { o, n }
                    )
                    .Select(j => new Torridor.Business.DTO.Features.AnalysisTextDetails() { Id = j.o.Id, AnalysisPath = j.n.AnalysisPath, CriteriaPath = j.n.CriteriaPath, PESAnalysisPath = j.n.PESAnalysisPath, ESAnalysisPath = j.n.ESAnalysisPath }));

                // PES-ES rows pair on sited explosive and encumberance id.
                Result.PesEsAnalysisTexts.AddRange(dbOldPesEsResults
                    .Where(o => o.FeatureId == pesId)
                    .Join(pesEsResults.Where(c => c.Name == "req_dist"),
                    o => new { o.SitedHzdId, o.EncumberanceiD },
                    n => new {n.SitedHzdId, n.EncumberanceiD },
                    (o,n) => new { o, n }
                    )
                    .Select(j => new Torridor.Business.DTO.Features.AnalysisTextDetails() { Id = j.o.Id, AnalysisPath = j.n.AnalysisPath, CriteriaPath = j.n.CriteriaPath, PESAnalysisPath = j.n.PESAnalysisPath, ESAnalysisPath = j.n.ESAnalysisPath}));
               
            }

            // Entries accumulate across features in the order of AnalyzePesIds.
            return Result;
        }
    }
}
