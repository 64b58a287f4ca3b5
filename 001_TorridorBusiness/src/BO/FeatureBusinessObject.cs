/*
 * Creates, reads, updates, deletes and searches map features and lists or reads a project's
 * layouts. Every public entry point first asks the auth service to authorise the caller against
 * the host project or the feature ids before touching the repository. Writes hand the entity graph
 * to the feature edit service to sync, then save through the repository, and a save refused
 * because a placement analysis is running is turned into a conflict error. After a write, the
 * placement set ids the edit service collected are taken from it and the project's placement
 * analyses are marked stale, either deferred through the post-commit queue or called directly.
 * Reads map entities to DTOs with AutoMapper, and delete and add can also push notifications to
 * other clients.
 */
using AutoMapper;
using Torridor.Business.Services;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Bulk;
using Torridor.Business.DTO.Features;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using System.Data.Common;

namespace Torridor.Business.BO
{
	/// <summary>
	/// Stateless apart from its injected services, so one instance can serve a command; per-command
	/// state such as collected stale set ids lives in the feature edit service.
	/// </summary>
	public class FeatureBusinessObject : IFeatureBusinessObject
	{
		private ITorridorRepository _repo;
        private IMapper _mapper;
		private IAuthService _auth;
        private IFeatureEditService _featureEdit;
        private INotificationService _notification;
        private IPlacementAnalysisBusinessObject _placementAnalysisBo;
        private IPostCommitQueue _postCommit;
        private ILogger<FeatureBusinessObject> _logger;

        public FeatureBusinessObject(
            ITorridorRepository Repo,
            IMapper Mapper,
            IAuthService AuthService,
            IFeatureEditService FeatureEditService,
            INotificationService NotificationService,
            IPlacementAnalysisBusinessObject PlacementAnalysisBo,
            IPostCommitQueue PostCommitQueue,
            ILogger<FeatureBusinessObject> Logger)
        {
            _repo = Repo;
            _mapper = Mapper;
            _auth = AuthService;
            _featureEdit = FeatureEditService;
            _notification = NotificationService;
            _placementAnalysisBo = PlacementAnalysisBo;
            _postCommit = PostCommitQueue;
            _logger = Logger;
        }

        // A committed feature edit makes the project's placement analyses stale.
        // If a transaction is open, the queue holds the call until the commit succeeds;
        // otherwise it runs straight away.
        private async Task TryMarkPlacementStaleAsync(Guid projectId, IReadOnlyCollection<Guid>? staledSetIds = null)
        {
            // TryDeferUntilCommit returns true once it has queued the lambda, and the early return
            // stops the stale mark from also running now; the lambda captures both arguments.
            if (_postCommit.TryDeferUntilCommit(() => markPlacementStaleBestEffort(projectId, staledSetIds)))
                return;
            await markPlacementStaleBestEffort(projectId, staledSetIds);
        }

        // A failure here must not discard the already-committed feature edit,
        // so it is swallowed and the command still succeeds.
        private async Task markPlacementStaleBestEffort(Guid projectId, IReadOnlyCollection<Guid>? staledSetIds)
        {
            // A null staledSetIds is passed through unchanged, which is what Add sends.
            try { await _placementAnalysisBo.MarkProjectAnalysesStaleAsync(projectId, staledSetIds); }
            catch (Exception) { /* best-effort — see above */ }
        }

        public Task<FeatureInfo> Default(Guid HostProjectId)
        {
            // Authorisation is still required even though nothing is read or stored; a refused
            // caller gets the auth service's failure, not a template.
            _auth.AuthorizeProjectWriter(HostProjectId);
            // The empty Guid marks the template as not yet saved.
            return Task.FromResult(new FeatureInfo()
            {
                Id = Guid.Empty,
                Name = _featureEdit.GetDefaultName(),
            });
        }

        public Task<IEnumerable<FeatureDetails>> Get(Guid HostProjectId, IEnumerable<Guid> FeatureIds)
        {
            _auth.AuthorizeFeatureReads(HostProjectId, FeatureIds);
            // Ids with no matching row are simply absent from the result rather than an error;
            // Task.FromResult wraps work done synchronously.
            var dbFeatures = _repo.Get<MapFeature>(_featureEdit.FeatureDetailRelations.ToArray())
                    .Where(f => FeatureIds.Contains(f.Id)
                );
            return Task.FromResult(_mapper.Map<IEnumerable<FeatureDetails>>(dbFeatures));

        }

        // Tenancy comes from the project the request is under, never the body.
        public LayoutDetails GetLayout(Guid HostProjectId, Guid LayoutId)
        {
            _auth.AuthorizeProjectReader(HostProjectId);
            // Matching on both layout id and project means a layout from another project gets the
            // same validation error as a missing one.
            var dbLayout = _repo.Get<Layout>()
                .Where(l => l.Id == LayoutId && l.HostProjectId == HostProjectId)
                .FirstOrDefault();
            if (dbLayout == null)
                throw new TorridorValidationException("That layout is not in this project.");
            return new LayoutDetails
            {
                Id = dbLayout.Id,
                Kind = dbLayout.Kind,
                Name = dbLayout.Name,
                Spec = dbLayout.Spec,
            };
        }

        // List the project's layouts, with how many features are pinned to each.
        public List<LayoutListItem> ListLayouts(Guid HostProjectId)
        {
            _auth.AuthorizeProjectReader(HostProjectId);
            // Only id, kind and name are loaded; ties on name are broken by Index so the order is
            // stable.
            var layouts = _repo.Get<Layout>()
                .Where(layout => layout.HostProjectId == HostProjectId)
                .OrderBy(layout => layout.Name)
                .ThenBy(layout => layout.Index)
                .Select(layout => new { layout.Id, layout.Kind, layout.Name })
                .ToList();
            // Only layout ids are loaded, then grouped in memory: feature layout ids [A, A, B]
            // give {A: 2, B: 1}, and a layout with no features gets 0 through TryGetValue below.
            var counts = _repo.Get<MapFeature>()
                .Where(feature => feature.HostProjectId == HostProjectId && feature.LayoutId != null)
                .Select(feature => feature.LayoutId!.Value)
                .ToList()
                .GroupBy(id => id)
                .ToDictionary(group => group.Key, group => group.Count());
            return layouts.Select(layout => new LayoutListItem
            {
                Id = layout.Id,
                Kind = layout.Kind,
                Name = layout.Name ?? "",
                MemberCount = counts.TryGetValue(layout.Id, out var c) ? c : 0,
            }).ToList();
        }

        public async Task<IReadOnlySet<Guid>> Delete(Guid HostProject, IEnumerable<Guid> FeatureIds, bool notify = true)
        {
            // Authorise up front on the served project and every id, deleting nothing on failure.
            var pu = _auth.AuthorizeFeatureWrites(HostProject, FeatureIds);

            // The names and layers are captured before the rows go, because after SaveChanges
            // there is nothing left to read for the deletion notification.
            var deleted = _repo.Get<MapFeature>().Where(f => FeatureIds.Contains(f.Id)).Select(deleted => new FeatureInfo()
            {
                Name = deleted.Name,
                Id = deleted.Id,
                LayerId = deleted.LayerId
            }).ToList();
            // RemoveRange fills this with ids of other features whose relations the delete
            // changed; the set is returned to the caller.
            var touchedPartners = new HashSet<Guid>();
            try
            {
                _featureEdit.RemoveRange(FeatureIds, touchedPartners);
                _repo.SaveChanges();
            }
            // A running placement analysis held this feature's tables; the delete is
            // classed as a conflict and rolled back whole — nothing half-deleted.
            catch (DbUpdateException ex) when (PlacementRunConstraints.IsPlacementRunRace(ex))
            {
                // Even when the delete is refused, any stale placement set ids already collected
                // are passed to NotifyAnalysesUpdatedAsync, but only when notify is set.
                if (notify)
                {
                    try { await _placementAnalysisBo.NotifyAnalysesUpdatedAsync(_featureEdit.TakeStalePlacementSetIds()); }
                    // Never trade a valid conflict for a server error: a notify failure here is log-only.
                    catch (Exception notifyErr) { _logger.LogWarning(notifyErr, "Placement stale notify after a refused delete failed for project {ProjectId}.", pu.ProjectId); }
                }
                throw new TorridorConflictException("A placement analysis in this project is running, or was just changed or deleted by someone else. Try again shortly, or after the run finishes.");
            }
            if (notify)
            {
                // Sends the snapshot taken before the delete, since the rows can no longer be
                // mapped.
                await _notification.NotifyFeaturesDeleted(pu.ProjectId, deleted);
            }
            if (notify)
            {
                // Top-level delete: the stale mark may wait for the commit and a failure in it is
                // swallowed, so the delete still succeeds.
                await TryMarkPlacementStaleAsync(pu.ProjectId, _featureEdit.TakeStalePlacementSetIds());
            }
            else
            {
                // Nested delete: stamp inside the same transaction.
                await _placementAnalysisBo.MarkProjectAnalysesStaleAsync(pu.ProjectId,
                    _featureEdit.TakeStalePlacementSetIds());
            }
            return touchedPartners;
        }

        // True when a 23505 unique-violation on the note index got past the service's
        // pre-check — so re-map it to the duplicate-note wording.
        private static bool IsNoteIndexViolation(DbUpdateException ex)
        {
            // Anything whose inner exception is not a DbException, or whose SqlState differs, is
            // not treated as the note index case.
            if (ex.InnerException is not DbException db) return false;
            if (db.SqlState != "23505") return false;
            // DbException itself declares no ConstraintName, so it is read by reflection; a
            // provider exception without that property yields null and the method returns false.
            var constraint = db.GetType().GetProperty("ConstraintName")?.GetValue(db) as string;
            return constraint == "IX_FeatureRelationships_Note";
        }
        
        public async Task<FeatureUpdateResult> Update(Guid HostProject, IEnumerable<FeatureDetails> templates, bool restoring = false, bool storedState = false)
        {
            // templates is enumerated several times below, so an empty sequence is rejected here
            // before any authorisation or loading.
            if (templates == null || !templates.Any())
                throw new TorridorValidationException("No feature data specified.");
            // A deferred projection; each later use re-reads the template ids rather than a stored
            // list.
            var featureIds = templates.Select(f => f.Id);
            var pu = _auth.AuthorizeFeatureWrites(HostProject, featureIds.ToList());
            _featureEdit.ValidateLayers(templates, HostProject);
            _featureEdit.NormaliseAndValidateRelations(templates, HostProject); // auth already settled
            // The reconcile is begun before any template is synced and completed only after all
            // are saved, so it spans the whole command.
            var reconcile = _featureEdit.BeginFaceReconcile(templates, pu.ProjectId,
                restoring: restoring, storedState: storedState);

            var dbFeatures = new List<MapFeature>();
            var touchedPartners = new HashSet<Guid>();
            // Every member whose analysis-relevant data this command changed.
            var editedPartnerIds = new HashSet<Guid>();
            // One timestamp for the whole command, so every edited feature gets the same
            // EditTimestamp and the same later analysis stamp.
            var editTimestamp = DateTime.UtcNow;
            foreach (var template in templates)
            {
                var includes = _featureEdit.BuildIncludes(FeatureInclude.All);
                // First throws if no row has the template's id; each template is loaded afresh
                // with all includes.
                var dbFeature = _repo.Get<MapFeature>(includes.ToArray()).First(f => f.Id == template.Id);

                _featureEdit.SyncDetails(template, dbFeature);
                _featureEdit.SyncFaces(template, dbFeature);
                _featureEdit.SyncCats(template, dbFeature);
                _featureEdit.ReconcileFaceActivity(reconcile, dbFeature);
                _featureEdit.SyncAttributes(template, dbFeature);
                _featureEdit.SyncExplosives(template, dbFeature);
                _featureEdit.SyncRelationsAsPes(template, dbFeature, touchedPartners);
                _featureEdit.SyncRelationsAsEs(template, dbFeature, touchedPartners);

                _featureEdit.SyncOperatingLineAssignments(template, dbFeature);

                // Collect the ids touched by this edit's pending analysis-relevant changes
                // before the feature is stamped and saved.
                editedPartnerIds.UnionWith(AnalysisRelevance.AnalysisRelevantFeatureIds(
                    _repo.GetPendingChanges(), dbFeature.Id));
                dbFeature.EditTimestamp = editTimestamp;
                dbFeature = _repo.Update(dbFeature);
                // Saved once per template, so later templates load with the earlier ones' changes
                // already written.
                try { await _repo.SaveChangesAsync(); }
                // A running placement analysis held this feature's tables; classed as a
                // conflict and rolled back whole — nothing half-applied.
                catch (DbUpdateException ex) when (PlacementRunConstraints.IsPlacementRunRace(ex))
                {
                    throw new TorridorConflictException("A placement analysis in this project is running, or was just changed or deleted by someone else. Try again shortly, or after the run finishes.");
                }
                // A concurrent save that claims the same note slot is reported as a validation
                // error instead of a server error.
                catch (DbUpdateException ex) when (IsNoteIndexViolation(ex))
                {
                    throw new TorridorValidationException("This facility already has a note in this direction for that partner. Reload and try again.");
                }
                dbFeatures.Add(dbFeature);
            }

            // Face reconcile after all edited members are synced and saved.
            try { await _featureEdit.CompleteFaceReconcile(reconcile, touchedPartners); }
            catch (DbUpdateException ex) when (PlacementRunConstraints.IsPlacementRunRace(ex))
            {
                throw new TorridorConflictException("A placement analysis in this project is running, or was just changed or deleted by someone else. Try again shortly, or after the run finishes.");
            }

            // One bulk stamp for every member this command changed, including the reconcile's ids.
            editedPartnerIds.UnionWith(reconcile.StampIds);
            // alsoEditTimestamp is false because each edited feature already got EditTimestamp
            // above; this bulk write sets the analysis stamp for all of them at once.
            await AnalysisEditStamp.StampFeatures(_repo, pu.ProjectId, editedPartnerIds,
                editTimestamp, alsoEditTimestamp: false);

            // Reload the stamped timestamps so the tracked entities carry the committed values
            // into the response mapping.
            var refreshIds = editedPartnerIds.Union(featureIds).ToList();
            var refreshEdits = await _repo.Get<MapFeature>()
                .Where(f => refreshIds.Contains(f.Id))
                .Select(f => new { f.Id, f.AnalysisEditTimestamp })
                .ToListAsync();
            // Change detection is suspended so writing the reloaded values into tracked entities
            // does not mark them modified for a later save.
            using (_repo.SuspendChangeDetection())
            {
                foreach (var stamp in refreshEdits)
                {
                    var tracked = _repo.FindTracked<MapFeature>(f => f.Id == stamp.Id);
                    // Only entities already tracked are refreshed; stamped ids not loaded in this
                    // command are skipped because nothing maps them.
                    if (tracked != null)
                        _repo.SetLoadedValue(tracked, nameof(MapFeature.AnalysisEditTimestamp), stamp.AnalysisEditTimestamp);
                }
            }
            // Mapping runs after the refresh so each result carries the committed
            // AnalysisEditTimestamp.
            var results = dbFeatures.Select(dbFeature => _mapper.Map<FeatureDetails>(dbFeature)).ToList();
            // Clear what the base response already carries.
            touchedPartners.ExceptWith(featureIds);
            // Called directly rather than through TryMarkPlacementStaleAsync, so a failure here
            // propagates out of Update.
            await _placementAnalysisBo.MarkProjectAnalysesStaleAsync(pu.ProjectId,
                _featureEdit.TakeStalePlacementSetIds());
            return new FeatureUpdateResult(results, touchedPartners);

        }

        public async Task<FeatureUpdateResult> Add(Guid HostProjectId, IEnumerable<FeatureDetails> templates, bool restoring = false, bool notify = true)
        {
            // Only project write access is checked, since the new features have no ids to
            // authorise yet.
            var pu = _auth.AuthorizeProjectWriter(HostProjectId);
            // A null templates argument is treated as empty and so rejected by the count check
            // below.
            var templateList = templates?.ToList() ?? new List<FeatureDetails>();
            if (templateList.Count == 0)
                throw new TorridorValidationException("No facility data specified.");
            _featureEdit.ValidateLayers(templateList, HostProjectId);
            _logger.LogInformation("Adding {Count} features to project {ProjectId} by user {UserId}", templateList.Count, HostProjectId, pu.UserId);
            var touchedPartners = new HashSet<Guid>();
            // Materialised before the save so the same entity instances are mapped to results
            // after it.
            var dbFeatures = _featureEdit.AddRange(templateList, HostProjectId, touchedPartners, restoring).ToList();
            await _repo.SaveChangesAsync();
            var results = _mapper.Map<IEnumerable<FeatureDetails>>(dbFeatures).ToList();
            if (notify)
            {
                await _notification.NotifyFeaturesAdded(pu.ProjectId, results);
            }
            // Runs whether or not notify is set, passing null rather than collected set ids; it
            // may wait for the commit and never fails the add.
            await TryMarkPlacementStaleAsync(pu.ProjectId, null);
            // New features are already in results, so they are dropped from the partner set the
            // caller receives.
            touchedPartners.ExceptWith(dbFeatures.Select(f => f.Id));
            return new FeatureUpdateResult(results, touchedPartners);
        }

        public Task<FeatureDash> GetDash(Guid FeatureId)
        {
            _auth.AuthorizeFeatureReader(FeatureId);
            // Include paths are given as strings; First throws if the feature id has no row.
            var dbFeature = _repo.Get<MapFeature>(new string[] {
                "Cats",
                "Attributes",
                "Explosives.Attributes",
                "Faces",
                "RelationsAsPes",
                "RelationsAsEs",
            }).First(f => f.Id == FeatureId);
            var details = _mapper.Map<FeatureDetails>(dbFeature);
            // AutoMapper doesn't always play nicely with converting server-side operations into SQL
            // For these complicated projections, we'll just do a manual projection
            var encumberances = _mapper.ProjectTo<EncumberanceInfo>(
                _repo.Get<EncumberanceResult>()
                    .Where(e => e.PesFace.ParentFeatureId == FeatureId));
            var pesEsCalcResults = _mapper.ProjectTo<CalculationInfo>(
                _repo.Get<PesEsCalculationResult>()
                .Where(e => e.SitedHzd.PesId == FeatureId));
            var pesPlanningCalcResults = _mapper.ProjectTo<CalculationInfo>(
                _repo.Get<PlanningCalculationResult>()
                .Where(e => e.SitedHzd.PesId == FeatureId));
            var features = _repo.Get<MapFeature>();
            // EsName comes from a correlated lookup on features and is null when no feature has
            // that EsId.
            var errors = _repo.Get<AnalysisError>().Where(e => e.Feature.FeatureId == FeatureId).Select(e => new AnalysisErrorInfo()
            {
                Id = e.Id,
                PesId = e.PesId,
                PesName = e.Feature.Feature.Name,
                EsId = e.EsId,
                AffectedEsIds = e.AffectedEsIds,
                EsName = features.Where(f => f.Id == e.EsId).Select(f => f.Name).FirstOrDefault(),
                Error = e.Message,
                Criteria = e.Criteria,
                Checked = e.Checked,
                Occurrences = e.Occurrences,
            });
            var dashData = new FeatureDash()
            {
                Details = details,
                Analysis = new AnalysisResults()
                {
                    Encumberances = encumberances,
                    PesEsCalculationResults = pesEsCalcResults,
                    PlanningCalculationResults = pesPlanningCalcResults,
                    AnalysisErrors = errors,
                }
            };
            return Task.FromResult(dashData);
        }

        public SearchResult<FeatureDetails> SearchFeatures(FeatureSearchParameters SearchParams, int? Page, int? PageSize)
        {
            _auth.AuthorizeProjectReader(SearchParams.ProjectId);
            var includes = _featureEdit.BuildIncludes(SearchParams.Including);
            var features = _repo.Get<MapFeature>(includes.ToArray());
            features = features.Where(f => f.HostProjectId == SearchParams.ProjectId);
            // A null or empty layer filter applies no layer restriction.
            if (SearchParams.LayerFilter != null && SearchParams.LayerFilter.Any())
            {
                features = features.Where(p => SearchParams.LayerFilter.Contains(p.LayerId));
            }
            if (!string.IsNullOrEmpty(SearchParams.NameFilter))
            {
                features = features.Where(f => f.Name.Contains(SearchParams.NameFilter));
            }
            // SortOrder is a flag set; when both Feature and Layer are set, the feature name wins.
            // With neither set, no ordering is applied.
            if ((SearchParams.SortOrder & FeatureSearchParameters.SortBy.Feature) > 0)
            {
                if ((SearchParams.SortOrder & FeatureSearchParameters.SortBy.Descending) > 0)
                {
                    features = features.OrderByDescending(f => f.Name);
                }
                else
                {
                    features = features.OrderBy(f => f.Name);
                }
            }
            else if ((SearchParams.SortOrder & FeatureSearchParameters.SortBy.Layer) > 0)
            {
                if ((SearchParams.SortOrder & FeatureSearchParameters.SortBy.Descending) > 0)
                {
                    features = features.OrderByDescending(f => f.Layer.Name);
                }
                else
                {
                    features = features.OrderBy(f => f.Layer.Name);
                }
            }
            // The page holds at most PageSize rows, while features.Count() runs a second query
            // over the whole filtered set: 45 matches with a page size of 20 report a total of 45.
            var result = SearchResult<MapFeature>.GetPage(features, Page, PageSize).ToList();
            var mapped = _mapper.Map<List<FeatureDetails>>(result);
            // The total and paging details are returned only when both Page and PageSize are
            // given; otherwise the result carries just the mapped rows.
            if (Page.HasValue && PageSize.HasValue)
                return new SearchResult<FeatureDetails>(mapped, features.Count(), Page.Value, PageSize.Value);
            else
                return new SearchResult<FeatureDetails>(mapped);
        }
    }
}
