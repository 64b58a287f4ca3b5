/*
 * Manages placement analysis sets for a project: reading them, creating and editing them with
 * their single placement feature, recording which calculation results are selected, deleting them,
 * and starting or cancelling runs. Most operations load the set first and then run a reader or
 * writer check against its host project, because the project is only known from the set. Writes go
 * through the repository inside a named transaction, and the client notification is sent only
 * after the commit. Staleness compares a set's LastProjectEditTimestamp with the newest edit among
 * the host project's map features. Run validates the inputs, builds relationships, resets the set
 * to Pending and hands a progress entry to the PlacementAnalysisQueue. Cancel only marks the run
 * Canceling.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Business.Analysis;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Services.PlacementAnalysis;

namespace Torridor.Business.BO
{
    /// <summary>
    /// Of the public methods, MarkProjectAnalysesStaleAsync and NotifyAnalysesUpdatedAsync are the
    /// only ones that do no authorization check of their own. List and Create check the project id
    /// they are given, and Cancel checks the host project of the queued progress entry.
    /// </summary>
    public class PlacementAnalysisBo : IPlacementAnalysisBusinessObject
    {
        private readonly ITorridorRepository _torridorRepo;
        private readonly IMapper _mapper;
        private readonly IAuthService _authService;
        /// <summary>
        /// Used to resolve PlacementAnalysisQueue, IPlacementFeatureAnalyzer and
        /// IPlacementRelationshipResolver at call time rather than through the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Used only in Run's pre-flight check, through CanActAsPes, to decide whether a feature's
        /// types make it a PES under a criteria.
        /// </summary>
        private readonly ICriteriaDictionary _criteriaDictionary;

        /// <summary>
        /// Stores the injected services as they are given; none of them is checked for null here.
        /// </summary>
        public PlacementAnalysisBo(ITorridorRepository Repo,
            IMapper Mapper,
            IAuthService AuthService,
            IServiceProvider ServiceProvider,
            INotificationService NotificationService,
            ICriteriaDictionary CriteriaDictionary)
        {
            _torridorRepo = Repo;
            _mapper = Mapper;
            _authService = AuthService;
            _serviceProvider = ServiceProvider;
            _notificationService = NotificationService;
            _criteriaDictionary = CriteriaDictionary;
        }

        /// <summary>
        /// Lists a project's placement analysis sets.
        /// </summary>
        public async Task<List<PlacementAnalysisInfo>> List(Guid projectId)
        {
            // The reader check runs before any set data is queried.
            _authService.AuthorizeProjectReader(projectId);

            var query = _torridorRepo.Get<PlacementAnalysisSet>()
                .Where(s => s.HostProjectId == projectId);

            // ProjectTo turns the AutoMapper mapping into the SQL projection, so only the columns
            // the DTO needs are read rather than whole entities.
            var list = await _mapper.ProjectTo<PlacementAnalysisInfo>(query).ToListAsync();

            // The staleness overlay is applied to the DTOs only; the persisted IsStale column is
            // not changed by listing.
            await ApplyProjectStaleness(projectId, list);
            return list;
        }

        public async Task<PlacementAnalysisInfo> GetInfo(Guid placementAnalysisSetId)
        {
            // The set is loaded before authorization because its HostProjectId is needed for the
            // check, so an unknown id produces a "not found" validation error before any access
            // check.
            var set = await _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");

            _authService.AuthorizeProjectReader(set.HostProjectId);

            var info = _mapper.Map<PlacementAnalysisInfo>(set);
            // The single DTO is wrapped in an array so it can reuse the same staleness overlay as
            // List.
            await ApplyProjectStaleness(set.HostProjectId, new[] { info });
            return info;
        }

        /// <summary>
        /// Computes the IsStale flag from host project's MapFeature aggregate and mutates the supplied infos in place.
        /// Infos that are already stale or have no LastProjectEditTimestamp are left unchanged.
        /// </summary>
        private async Task ApplyProjectStaleness(Guid projectId, IEnumerable<PlacementAnalysisInfo> infos)
        {
            // For each feature, AnalysisEditTimestamp takes precedence over EditTimestamp. The
            // cast to DateTime? makes MaxAsync return null for a project with no features instead
            // of throwing on an empty sequence.
            var maxEdit = await _torridorRepo.Get<MapFeature>()
                .Where(f => f.HostProjectId == projectId)
                .Select(f => (DateTime?)(f.AnalysisEditTimestamp ?? f.EditTimestamp))
                .MaxAsync();
            // With no features there is nothing to compare against, so every info keeps its mapped
            // IsStale value.
            if (maxEdit == null) return;
            foreach (var i in infos)
            {
                if (i.IsStale) continue;
                if (i.LastProjectEditTimestamp is null) continue;
                // Worked example: features with effective edit times 5 and 9 give maxEdit 9. A set
                // whose snapshot is 7 becomes stale, while one at 9 stays fresh, because the
                // comparison is strict.
                if (maxEdit.Value > i.LastProjectEditTimestamp.Value)
                    i.IsStale = true;
            }
        }

        /// <summary>
        /// Flips IsStale for every non-stale set in the project whose LastProjectEditTimestamp is older than the project's latest feature edit, then notifies the project channel about the flipped sets together with the caller-supplied ids. Sets already marked stale stay stale.
        /// </summary>
        public async Task MarkProjectAnalysesStaleAsync(Guid projectId, IReadOnlyCollection<Guid>? staledSetIds = null)
        {
            // Make sure the caller's explicit notification list is delivered even if no
            // set on the project actually crosses the staleness threshold afterwards.
            var notifyIds = new HashSet<Guid>(staledSetIds ?? Array.Empty<Guid>());

            // This is the same per-feature aggregate as in ApplyProjectStaleness, so the persisted
            // flag and the read-time overlay agree on the threshold.
            var projectMaxEdit = await _torridorRepo.Get<MapFeature>()
                .Where(f => f.HostProjectId == projectId)
                .Select(f => (DateTime?)(f.AnalysisEditTimestamp ?? f.EditTimestamp))
                .MaxAsync();

            // When the project has no features nothing is flipped, but the caller's ids are still
            // notified below.
            if (projectMaxEdit != null)
            {
                // Flip any non-stale set whose snapshot is older than the project's current state. Sets whose snapshot already covers it are left alone.
                var toFlip = await _torridorRepo.Get<PlacementAnalysisSet>()
                    .Where(s => s.HostProjectId == projectId
                        && !s.IsStale
                        && s.LastProjectEditTimestamp != null
                        && projectMaxEdit.Value > s.LastProjectEditTimestamp.Value)
                    .ToListAsync();
                // A save is issued only when at least one set changed, which avoids an empty
                // round-trip.
                if (toFlip.Count > 0)
                {
                    foreach (var set in toFlip)
                        set.IsStale = true;
                    // The flipped ids join the notification list only after the save, because
                    // NotifyAnalysesUpdatedAsync re-reads the sets from the database rather than
                    // using these tracked entities.
                    await _torridorRepo.SaveChangesAsync();
                    foreach (var s in toFlip)
                        notifyIds.Add(s.Id);
                }
            }

            // Because notifyIds is a HashSet, a set that is both passed in by the caller and
            // flipped here is notified once.
            await NotifyAnalysesUpdatedAsync(notifyIds);
        }

        /// <summary>
        /// Pushes the listed sets to the host project's notification channel so a client viewing them reloads. Sends a fresh DTO per set so the client doesn't have to refetch separately.
        /// </summary>
        public async Task NotifyAnalysesUpdatedAsync(IReadOnlyCollection<Guid> setIds)
        {
            // An empty list returns before any query is made.
            if (setIds.Count == 0) return;
            // Ids with no matching set are dropped without error. Each found set is mapped and
            // sent to its own host project's channel, one awaited call at a time.
            var sets = await _torridorRepo.Get<PlacementAnalysisSet>()
                .AsNoTracking()
                .Where(s => setIds.Contains(s.Id))
                .ToListAsync();
            foreach (var s in sets)
            {
                var info = _mapper.Map<PlacementAnalysisInfo>(s);
                await _notificationService.NotifyPlacementAnalysisUpdated(s.HostProjectId, info);
            }
        }

        public async Task<PlacementFeatureInfo?> GetFeature(Guid placementAnalysisSetId)
        {
            var set = await _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");

            _authService.AuthorizeProjectReader(set.HostProjectId);

            // A set with no linked placement feature yields null rather than an error.
            if (set.PlacementFeatureId == null) return null;

            // The include paths load the child collections the mapping needs, and
            // "Explosives.Attributes" also loads each explosive's nested attributes.
            var feature = await _torridorRepo.Get<PlacementFeature>("Cats", "Attributes",
                    "Explosives.Attributes", "Faces", "OperatingLineAssignments", "Relationships")
                .FirstOrDefaultAsync(f => f.Id == set.PlacementFeatureId.Value);

            // A linked id that no longer matches a feature row also yields null.
            if (feature == null) return null;

            return _mapper.Map<PlacementFeatureInfo>(feature);
        }

        public async Task<PlacementResults> GetResults(Guid placementAnalysisSetId)
        {
            var set = await _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");

            _authService.AuthorizeProjectReader(set.HostProjectId);

            // Only calculation rows belonging to this set are projected, and the query runs after
            // the reader check.
            var calcResults = await _mapper.ProjectTo<PlacementCalculationInfo>(
                    _torridorRepo.Get<PlacementCalculationResult>().Where(r => r.PlacementAnalysisSetId == placementAnalysisSetId))
                .ToListAsync();

            // Errors is always returned as an empty list by this method.
            return new PlacementResults
            {
                CalculationResults = calcResults,
                Errors = new List<AnalysisErrorInfo>()
            };
        }

        public async Task<PlacementAnalysisInfo> Create(Guid projectId, PlacementAnalysisCreateRequest request)
        {
            // The writer check comes before input validation, so an unauthorized caller does not
            // learn which inputs are invalid.
            _authService.AuthorizeProjectWriter(projectId);

            // The null-conditional also rejects a null request, so request is non-null from here
            // on.
            if (string.IsNullOrWhiteSpace(request?.Name))
                throw new TorridorValidationException("Placement analysis name is required.");

            // Optional source for the styleset; we copy at creation so
            // edits to source or clone don't propagate.
            string? seedRendererDef = null;
            // A value that does not parse as a GUID, or an id with no matching set, is ignored and
            // the new set starts with a null PlacementRendererDef.
            if (!string.IsNullOrWhiteSpace(request.CopyStyleSetFromAnalysisId)
                && Guid.TryParse(request.CopyStyleSetFromAnalysisId, out var seedSetId))
            {
                var seedSet = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == seedSetId);
                if (seedSet != null)
                {
                    // The caller also needs reader access to the seed set's own project, which may
                    // differ from projectId.
                    _authService.AuthorizeProjectReader(seedSet.HostProjectId);
                    seedRendererDef = seedSet.PlacementRendererDef;
                }
            }

            PlacementAnalysisSet newSet;
            using (var trans = _torridorRepo.BeginTransaction("create-placement-analysis"))
            {
                try
                {
                    // A new set starts as Pending and stale because it has no results yet.
                    newSet = new PlacementAnalysisSet
                    {
                        Id = Guid.NewGuid(),
                        Name = request.Name,
                        HostProjectId = projectId,
                        Status = AnalysisSet.AnalysisStatus.Pending,
                        RequestDate = DateTime.UtcNow,
                        PlacementRendererDef = seedRendererDef,
                        IsStale = true
                    };
                    newSet = _torridorRepo.Add(newSet);
                    // The set is saved first so its row exists before the feature that references
                    // it through PlacementAnalysisSetId.
                    await _torridorRepo.SaveChangesAsync();

                    var pf = new PlacementFeature
                    {
                        Id = Guid.NewGuid(),
                        PlacementAnalysisSetId = newSet.Id,
                        Name = request.Name
                    };
                    pf = _torridorRepo.Add(pf);
                    await _torridorRepo.SaveChangesAsync();

                    // The back-link from the set to the feature can only be written once the
                    // feature has its saved id. All three saves share one transaction, so a
                    // failure at any step leaves neither row committed.
                    newSet.PlacementFeatureId = pf.Id;
                    _torridorRepo.Update(newSet);
                    await _torridorRepo.SaveChangesAsync();

                    await trans.CommitAsync();
                }
                catch
                {
                    // After a rollback the exception propagates, so the creation notification
                    // below is never sent for a failed create.
                    trans.Rollback();
                    throw;
                }
            }

            var dto = _mapper.Map<PlacementAnalysisInfo>(newSet);
            // The notification goes out after the commit, so clients are not told about a set that
            // could still roll back.
            await _notificationService.NotifyPlacementAnalysisCreated(projectId, dto);
            return dto;
        }

        public async Task<PlacementAnalysisInfo> Update(Guid placementAnalysisSetId, PlacementAnalysisUpdateRequest request)
        {
            // The body must be present because its fields are read inside the transaction.
            if (request == null) throw new TorridorValidationException("Update request body is required.");

            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectWriter(set.HostProjectId);

            using (var trans = _torridorRepo.BeginTransaction("update-placement-analysis"))
            {
                try
                {
                    // Null in Name or PlacementRendererDef means "leave unchanged"; an empty
                    // string is still written.
                    if (request.Name != null)
                        set.Name = request.Name;

                    if (request.PlacementRendererDef != null)
                        set.PlacementRendererDef = request.PlacementRendererDef;

                    // A present PlacementFeature replaces all of the feature's child collections,
                    // rather than merging into them.
                    if (request.PlacementFeature != null)
                    {
                        if (set.PlacementFeatureId == null)
                            throw new TorridorValidationException("Placement analysis has no placement feature to update.");

                        // The explosive attributes are deleted before their sited explosives
                        // because they are matched through the HostExplosive navigation, which
                        // finds nothing once the explosives are gone.
                        var pfId = set.PlacementFeatureId.Value;

                        // Delete-then-add for child collections.
                        await _torridorRepo.DeleteFromQuery<PlacementExplosiveAttribute>(a => a.HostExplosive.PlacementFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementSitedExplosive>(e => e.PlacementFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementFeatureCat>(c => c.HostFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementFeatureAttribute>(a => a.HostFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementFeatureFace>(f => f.ParentFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementFeatureOperatingLine>(o => o.PlacementFeatureId == pfId);
                        await _torridorRepo.DeleteFromQuery<PlacementFeatureRelationship>(r => r.PlacementFeatureId == pfId);

                        var pf = request.PlacementFeature;
                        // First throws if the linked feature row is missing, and the transaction
                        // rollback below undoes the deletes.
                        var feat = _torridorRepo.Get<PlacementFeature>().First(f => f.Id == pfId);
                        // These scalar fields are copied without null checks, so a null in the
                        // request clears the stored value.
                        feat.Name = pf.Name;
                        feat.FrontSide = pf.FrontSide;
                        feat.CustomStyle = pf.CustomStyle;
                        _torridorRepo.Update(feat);

                        // A Guid.Empty id gets a fresh id, while a supplied id is reused, so
                        // client-known ids survive the delete-then-add. A null collection leaves
                        // that child set empty, because its rows were already deleted.
                        if (pf.Cats != null) foreach (var cat in pf.Cats)
                            _torridorRepo.Add(new PlacementFeatureCat
                            {
                                Id = cat.Id == Guid.Empty ? Guid.NewGuid() : cat.Id,
                                Cat = cat.Cat,
                                Criteria = cat.Criteria,
                                Justification = cat.Justification,
                                Notes = cat.Notes,
                                HostFeatureId = pfId
                            });

                        if (pf.Attributes != null) foreach (var attr in pf.Attributes)
                            _torridorRepo.Add(new PlacementFeatureAttribute
                            {
                                Id = attr.Id == Guid.Empty ? Guid.NewGuid() : attr.Id,
                                Criteria = attr.Criteria,
                                Name = attr.Name,
                                Value = attr.Value,
                                HostFeatureId = pfId
                            });

                        if (pf.Faces != null) foreach (var face in pf.Faces)
                            _torridorRepo.Add(new PlacementFeatureFace
                            {
                                Id = face.Id == Guid.Empty ? Guid.NewGuid() : face.Id,
                                Name = face.Name,
                                Criteria = face.Criteria,
                                Segment = face.Segment,
                                Exposure = face.Exposure,
                                Barricaded = face.Barricaded,
                                ParentFeatureId = pfId
                            });

                        // The explosive id is fixed before the row is added so its nested
                        // attributes can point at it through HostExplosiveId.
                        if (pf.Explosives != null) foreach (var ex in pf.Explosives)
                        {
                            var exId = ex.Id == Guid.Empty ? Guid.NewGuid() : ex.Id;
                            _torridorRepo.Add(new PlacementSitedExplosive
                            {
                                Id = exId,
                                PlacementFeatureId = pfId,
                                Criteria = ex.Criteria,
                                Name = ex.Name,
                                DisplayName = ex.DisplayName
                            });
                            if (ex.Attributes != null) foreach (var ea in ex.Attributes)
                                _torridorRepo.Add(new PlacementExplosiveAttribute
                                {
                                    Id = ea.Id == Guid.Empty ? Guid.NewGuid() : ea.Id,
                                    Name = ea.Name,
                                    Value = ea.Value,
                                    HostExplosiveId = exId
                                });
                        }

                        // ProjectId is taken from each assignment in the request, not from the
                        // set's host project.
                        if (pf.OperatingLineAssignments != null) foreach (var oa in pf.OperatingLineAssignments)
                            _torridorRepo.Add(new PlacementFeatureOperatingLine
                            {
                                Id = oa.Id == Guid.Empty ? Guid.NewGuid() : oa.Id,
                                ProjectId = oa.ProjectId,
                                PlacementFeatureId = pfId,
                                OperatingLineId = oa.OperatingLineId
                            });

                        // IsUserOverridden and BuildBatchId are carried over from the request
                        // exactly as sent.
                        if (pf.Relationships != null) foreach (var rel in pf.Relationships)
                            _torridorRepo.Add(new PlacementFeatureRelationship
                            {
                                Id = rel.Id == Guid.Empty ? Guid.NewGuid() : rel.Id,
                                PlacementFeatureId = pfId,
                                OpposingFeatureId = rel.OpposingFeatureId,
                                Criteria = rel.Criteria,
                                Name = rel.Name,
                                Direction = rel.Direction,
                                Value = rel.Value,
                                IsUserOverridden = rel.IsUserOverridden,
                                BuildBatchId = rel.BuildBatchId
                            });

                        // Cached output is no longer trustworthy on any child-collection edit.
                        set.IsStale = true;
                    }

                    // A single save covers the scalar edits, the new child rows and the staleness
                    // flag. IsStale is set only when the feature was replaced; a rename alone
                    // leaves it unchanged.
                    _torridorRepo.Update(set);
                    await _torridorRepo.SaveChangesAsync();
                    await trans.CommitAsync();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }

            // The DTO is built from the tracked set after the commit, so it reflects the new name,
            // renderer and staleness.
            var info = _mapper.Map<PlacementAnalysisInfo>(set);
            await _notificationService.NotifyPlacementAnalysisUpdated(set.HostProjectId, info);
            return info;
        }

        // Flips Selected per calc result with a direct SQL UPDATE rather than load + Update.
        // Calcs whose Id isn't in this set are silently skipped.
        public async Task<int> UpdateResults(Guid placementAnalysisSetId, PlacementResultsUpdateRequest request)
        {
            if (request == null) throw new TorridorValidationException("Update request body is required.");
            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectWriter(set.HostProjectId);

            // An empty or missing list returns 0 after the access check and issues no SQL.
            if (request.Calculations == null || request.Calculations.Count == 0) return 0;

            int totalUpdated = 0;
            // One UPDATE is issued per requested calc, and the counts are summed. For example,
            // three calcs where one belongs to another set match two rows, so the method returns
            // 2.
            foreach (var c in request.Calculations)
            {
                // The set id in the WHERE clause keeps a request for one set from changing results
                // that belong to another set.
                var count = await _torridorRepo.ExecuteSql(
                    @"update ""PlacementCalculationResults""
                  set ""Selected"" = {0}
                  where ""Id"" = {1} and ""PlacementAnalysisSetId"" = {2}",
                    c.Selected, c.Id, placementAnalysisSetId);
                totalUpdated += count;
            }

            return totalUpdated;
        }

        // Drill-down for the placement-results popup; the placement analyzer resolves the details of the calc.
        public async Task<PlacementCalculationDetails> GetCalculationDetails(Guid placementAnalysisSetId, int calcId)
        {
            // The set lookup exists only to find the host project for the reader check; the
            // analyzer receives the raw ids.
            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectReader(set.HostProjectId);

            // The analyzer is resolved for each call and disposed when the method returns, through
            // the using declaration.
            using var analyzer = _serviceProvider.GetRequiredService<IPlacementFeatureAnalyzer>();
            return await analyzer.GetCalculationDetailsAsync(placementAnalysisSetId, calcId);
        }

        public async Task Delete(Guid placementAnalysisSetId)
        {
            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectWriter(set.HostProjectId);
            // The project id is kept before the delete so the notification can still be addressed
            // afterwards.
            var projectId = set.HostProjectId;

            using (var trans = _torridorRepo.BeginTransaction("delete-placement-analysis"))
            {
                try
                {
                    _torridorRepo.Delete(set);
                    await _torridorRepo.SaveChangesAsync();
                    await trans.CommitAsync();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }

            // The deletion notice carries only the id, since the set no longer exists to map.
            await _notificationService.NotifyPlacementAnalysisDeleted(projectId, placementAnalysisSetId);
        }

        public async Task<PlacementAnalysisProgress> Run(Guid placementAnalysisSetId, PlacementRunRequest request)
        {
            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectWriter(set.HostProjectId);

            // The queue is resolved from the container, and Cancel uses it the same way.
            var placementQueue = _serviceProvider.GetRequiredService<PlacementAnalysisQueue>();
            // Both the in-memory queue and the persisted status are checked, so a run counts as
            // busy if either source reports it queued, active or canceling.
            if (placementQueue.IsQueuedOrActive(placementAnalysisSetId)
                || set.Status == AnalysisSet.AnalysisStatus.Queued
                || set.Status == AnalysisSet.AnalysisStatus.Active
                || set.Status == AnalysisSet.AnalysisStatus.Canceling)
            {
                throw new TorridorValidationException("Placement analysis is already queued or running.");
            }

            if (set.PlacementFeatureId == null)
                throw new TorridorValidationException("Placement analysis has no placement feature; configure inputs before running.");

            // A placement run requires the placement feature to carry at least one type code.
            var pfId = set.PlacementFeatureId.Value;
            // A count of zero type codes means the feature cannot be classified under any
            // criteria, so the run is refused.
            var placeCatCount = _torridorRepo.Get<PlacementFeatureCat>().Count(c => c.HostFeatureId == pfId);
            if (placeCatCount == 0)
                throw new TorridorValidationException("Placement feature requires at least one type code before running.");

            // There must be at least one opposing facility feature on the host project.
            var hasOpposingFeature = _torridorRepo.Get<MapFeature>()
                .Any(f => f.HostProjectId == set.HostProjectId && f.Layer.LayerType == MapLayerType.FacilityShapes);
            // Features on layers other than FacilityShapes do not count as opposing features.
            if (!hasOpposingFeature)
                throw new TorridorValidationException("Host project has no opposing facility features to analyze against.");

            // Pre-flight: reject a run in which neither the forward nor the reverse pass can produce placement calcs.
            var projectCriteria = _torridorRepo.Get<ProjectCriteria>()
                .Where(c => c.HostProjectId == set.HostProjectId)
                .Select(c => c.Criteria)
                .ToList();
            // An explicit caller selection (the placement run popup) limits the analysis to that subset; absent or empty falls back to every criteria on the host project.
            var runCriteria = request?.Criteria != null && request.Criteria.Count > 0
                ? request.Criteria.Where(c => projectCriteria.Contains(c)).Distinct().ToList()
                : projectCriteria;
            // Caller-selected criteria are kept only if the project also has them, and duplicates
            // are removed. If every selected criteria is unknown, runCriteria is empty, both
            // passes below come out false, and the run is rejected.
            var placementExplosiveCriteria = _torridorRepo.Get<PlacementSitedExplosive>()
                .Where(e => e.PlacementFeatureId == pfId)
                .Select(e => e.Criteria)
                .Distinct()
                .ToList();
            var placementFaceCriteria = _torridorRepo.Get<PlacementFeatureFace>()
                .Where(f => f.ParentFeatureId == pfId)
                .Select(f => f.Criteria)
                .Distinct()
                .ToList();
            var placementCats = _torridorRepo.Get<PlacementFeatureCat>()
                .Where(c => c.HostFeatureId == pfId)
                .Select(c => new { c.Criteria, c.Cat })
                .ToList();

            // This local function lets the forward and reverse checks apply the same PES rule to
            // different type lists.
            bool ActsAsPes(string crit, IEnumerable<string> cats) =>
                _criteriaDictionary.CanActAsPes(crit, cats);

            // Forward pass: a selected criteria under which the placement feature has sited explosives and a face, and whose types make it a PES.
            bool hasForwardData = runCriteria.Any(crit =>
                placementExplosiveCriteria.Contains(crit) && placementFaceCriteria.Contains(crit)
                && ActsAsPes(crit, placementCats.Where(c => c.Criteria == crit).Select(c => c.Cat)));

            // Reverse pass: an opposing facility with sited explosives that, under a selected criteria, has explosives, a PES face with a search zone, and types that make it a PES.
            var opposingPesFeatures = _torridorRepo.Get<MapFeature>()
                .Where(f => f.HostProjectId == set.HostProjectId
                    && f.Layer.LayerType == MapLayerType.FacilityShapes
                    && f.Explosives.Any())
                .Select(f => new
                {
                    Cats = f.Cats.Select(c => new { c.Criteria, c.Cat }).ToList(),
                    ExplosiveCriteria = f.Explosives.Select(e => e.Criteria).ToList(),
                    PesFaceCriteria = f.Faces.Where(face => face.PesSearchZoneShape != null).Select(face => face.Criteria).ToList()
                })
                .ToList();
            // Worked example: runCriteria {A, B} and an opposing feature with explosives under B,
            // a PES face with a search zone under B, and types under B that can act as PES gives
            // true through B, even if the forward pass fails.
            bool hasReverseData = opposingPesFeatures.Any(f => runCriteria.Any(crit =>
                f.ExplosiveCriteria.Contains(crit) && f.PesFaceCriteria.Contains(crit)
                && ActsAsPes(crit, f.Cats.Where(c => c.Criteria == crit).Select(c => c.Cat))));

            // The error message depends on whether the placement feature has any sited explosives
            // at all, so the user is pointed at the right part of the input.
            if (!hasForwardData && !hasReverseData)
            {
                if (placementExplosiveCriteria.Count > 0)
                    throw new TorridorValidationException("Nothing to analyze: no sited explosives can drive this run for the selected criteria. The placement feature has no explosives sited under a selected criteria where its own type is a PES type and it has a face, and no opposing facility has a PES face with sited explosives under one either. Check the placement feature's types, faces and explosives, or site explosives on an opposing PES facility.");
                throw new TorridorValidationException("Nothing to analyze: the placement feature has no sited explosives, and no opposing PES feature has explosives sited either. Add explosives to the placement feature to drive forward analysis, or ensure at least one opposing PES feature has explosives so reverse analysis can run.");
            }

            // Build placement relationships from the placement feature's explosives and the opposing PES features before the analysis runs.
            // Only reached when at least one pass will actually produce calcs; an unrunnable set is rejected above without touching relationships.
            await _serviceProvider.GetRequiredService<IPlacementRelationshipResolver>()
                .ResolveAsync(placementAnalysisSetId);

            // The status reset is committed only after the relationship resolver has finished, and
            // the resolver's work is not part of this transaction.
            using (var trans = _torridorRepo.BeginTransaction("run-placement-analysis"))
            {
                try
                {
                    // The start and end dates are cleared so a rerun does not show timings from
                    // the previous run.
                    set.Status = AnalysisSet.AnalysisStatus.Pending;
                    set.RequestDate = DateTime.UtcNow;
                    set.StartDate = null;
                    set.EndDate = null;
                    _torridorRepo.Update(set);
                    await _torridorRepo.SaveChangesAsync();
                    await trans.CommitAsync();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }

            // The progress entry is mapped from the saved set, so it carries the Pending status
            // and the new request date.
            var progress = _mapper.Map<PlacementAnalysisProgress>(set);
            // The chosen criteria subset rides on the progress entry; absent = every criteria on the project.
            progress.Criteria = request?.Criteria;
            // The entry reaches the queue only after the commit. Until then the persisted Pending
            // status and the queue cannot disagree about a run that failed to save.
            placementQueue.AddAnalysis(progress);

            // Notify the project group so the placement panel can flip into its active state.
            await _notificationService.NotifyPlacementAnalysisProgress(set.HostProjectId, progress);

            return progress;
        }

        public async Task<PlacementAnalysisProgress?> Cancel(Guid placementAnalysisSetId)
        {
            // Only runs present in the queue can be cancelled; a set whose status alone says
            // Queued, with no queue entry, returns null.
            var placementQueue = _serviceProvider.GetRequiredService<PlacementAnalysisQueue>();
            var progress = placementQueue.GetAnalysis(placementAnalysisSetId);
            if (progress == null) return null;

            // Authorization uses the progress entry's host project, so no set lookup is needed
            // before the check.
            _authService.AuthorizeProjectWriter(progress.HostProjectId);

            // Flip to Canceling; the worker is left in charge of the final transition and cleanup. Persisted so the state survives a page refresh.
            using (var trans = _torridorRepo.BeginTransaction("cancel-placement-analysis"))
            {
                try
                {
                    // The status is set on the progress object returned by the queue.
                    progress.Status = AnalysisSet.AnalysisStatus.Canceling;
                    var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId);
                    // If the set row is gone, only the progress status changes and nothing is
                    // saved.
                    if (set != null)
                    {
                        set.Status = AnalysisSet.AnalysisStatus.Canceling;
                        _torridorRepo.Update(set);
                        await _torridorRepo.SaveChangesAsync();
                    }
                    await trans.CommitAsync();
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }

            // Unlike Run, Cancel sends no notification itself.
            return progress;
        }

        public async Task<PlacementFeatureInfo> BuildRelationships(Guid placementAnalysisSetId)
        {
            var set = _torridorRepo.Get<PlacementAnalysisSet>().FirstOrDefault(s => s.Id == placementAnalysisSetId)
                ?? throw new TorridorValidationException("Placement analysis not found.");
            _authService.AuthorizeProjectWriter(set.HostProjectId);

            // Without a linked feature the resolver would have nothing to attach relationships to,
            // so the request is rejected first.
            if (set.PlacementFeatureId == null)
                throw new TorridorValidationException("Placement analysis has no placement feature; configure inputs before building relationships.");

            await _serviceProvider.GetRequiredService<IPlacementRelationshipResolver>()
                .ResolveAsync(placementAnalysisSetId);

            // The feature is re-read after the resolver so the returned DTO includes the newly
            // built relationships. A missing feature here throws a plain Exception rather than a
            // validation error.
            var feature = _torridorRepo.Get<PlacementFeature>("Cats", "Attributes",
                    "Explosives.Attributes", "Faces", "OperatingLineAssignments", "Relationships")
                .FirstOrDefault(f => f.Id == set.PlacementFeatureId.Value)
                ?? throw new Exception("Placement feature not found after relationship build.");

            var dto = _mapper.Map<PlacementFeatureInfo>(feature);
            // Clients receive the rebuilt feature through this notification, addressed with both
            // the project id and the set id.
            await _notificationService.NotifyPlacementFeatureUpdated(set.HostProjectId, placementAnalysisSetId, dto);

            return dto;
        }
    }
}
