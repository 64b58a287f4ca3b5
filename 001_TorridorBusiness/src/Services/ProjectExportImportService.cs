/*
 * Moves a whole project in and out of a ProjectSnapshot. Export reads the project details and
 * every row the project hosts, maps them to DTOs and drops the sharing fields. Import validates
 * the snapshot, upgrades older schema versions and recreates everything under a new project id. A
 * VersionableSet pairs each old id with a fresh one, so each group of rows is versioned before the
 * rows that reference it are built, and all adds are saved once at the end; if any step fails, the
 * tracked rows are discarded and the new project is deleted. A separate listing method gives the
 * export/import dialog the caller's administered projects with their feature counts.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Holds only its injected collaborators, so each call works from the ids or snapshot it is
    /// given.
    /// </summary>
    public class ProjectExportImportService : IProjectExportImportService
    {
        private readonly ITorridorRepository _repo;
        private readonly IMapper _mapper;
        /// <summary>
        /// Supplies project details on export and adds or deletes the project on import.
        /// </summary>
        private readonly IProjectEditService _projectEditService;
        /// <summary>
        /// Supplies the feature include list on export and adds features and syncs their relations
        /// on import.
        /// </summary>
        private readonly IFeatureEditService _featureEditService;
        /// <summary>
        /// Decides whether hosted imagery named by a snapshot may be attached to the imported
        /// project.
        /// </summary>
        private readonly BO.IImageryBo _imageryBo;
        private readonly ILogger<ProjectExportImportService> _logger;

        /// <summary>
        /// Written into every exported snapshot. ImportSnapshot refuses anything above it, and
        /// NormaliseSnapshot upgrades anything below it step by step, with a missing version
        /// counting as 1.
        /// </summary>
        public const int CurrentSnapshotSchemaVersion = 3;

        public ProjectExportImportService(
            ITorridorRepository Repo,
            IMapper Mapper,
            IProjectEditService ProjectEditService,
            IFeatureEditService FeatureEditService,
            BO.IImageryBo ImageryBo,
            ILogger<ProjectExportImportService> Logger)
        {
            this._repo = Repo;
            this._mapper = Mapper;
            this._projectEditService = ProjectEditService;
            this._featureEditService = FeatureEditService;
            this._imageryBo = ImageryBo;
            this._logger = Logger;
        }

        /// <summary>
        /// Reads each part of the project with its own query filtered on the project id, and checks
        /// the token after each one, so a cancelled export stops between queries rather than after
        /// all of them. Project details come from the edit service, features with the relations
        /// that service names, and the rest straight from the repository.
        /// </summary>
        public async Task<ProjectSnapshot> ExportSnapshot(Guid ProjectId, CancellationToken ct = default)
        {
            var snapshot = new ProjectSnapshot { SchemaVersion = CurrentSnapshotSchemaVersion };

            // Details is not given the token, so cancellation is only noticed once it returns.
            snapshot.Project = await _projectEditService.Details(ProjectId);
            ct.ThrowIfCancellationRequested();

            // The include list comes from the feature edit service, so the exported graph matches
            // what its detail view loads; mapping then runs in memory on the loaded entities.
            var features = await _repo.Get<MapFeature>(_featureEditService.FeatureDetailRelations.ToArray())
                .Where(f => f.HostProjectId == ProjectId).ToListAsync(ct);
            snapshot.Features = _mapper.Map<List<FeatureDetails>>(features);
            ct.ThrowIfCancellationRequested(); // Feature graphs are EF objects; map happens here, not in a query

            var layouts = await _repo.Get<Layout>()
                .Where(l => l.HostProjectId == ProjectId).ToListAsync(ct);
            // Layouts are copied by hand: only id, kind, name and spec travel, which are the
            // fields the import side reads back.
            snapshot.Layouts = layouts.Select(layout => new LayoutDetails
            {
                Id = layout.Id, Kind = layout.Kind, Name = layout.Name,
                Spec = layout.Spec
            }).ToList();
            ct.ThrowIfCancellationRequested();

            var decorations = await _repo.Get<Decoration>()
                .Where(d => d.HostProjectId == ProjectId).ToListAsync(ct);
            snapshot.Decorations = _mapper.Map<List<DecorationInfo>>(decorations);
            ct.ThrowIfCancellationRequested();

            var drawings = await _repo.Get<Drawing>()
                .Where(d => d.HostProjectId == ProjectId).ToListAsync(ct);
            snapshot.Drawings = _mapper.Map<List<DrawingInfo>>(drawings);
            ct.ThrowIfCancellationRequested();

            var todos = await _repo.Get<TodoItem>()
                .Where(t => t.HostProjectId == ProjectId).ToListAsync(ct);
            snapshot.TodoItems = _mapper.Map<List<TodoItemInfo>>(todos);
            ct.ThrowIfCancellationRequested();

            // Operating lines ride along with the project, with the cells between them.
            var opLines = await _repo.Get<DomainEntities.OperatingLines.OperatingLine>()
                .Where(l => l.ProjectId == ProjectId).ToListAsync(ct);
            snapshot.OperatingLines = _mapper.Map<List<DTO.OperatingLines.OperatingLineDto>>(opLines);
            // The cell query needs the line ids. With no lines it is skipped and an empty list is
            // set, so the snapshot never carries null cells.
            var lineIds = snapshot.OperatingLines.Select(l => l.Id).ToList();
            if (lineIds.Any())
            {
                var cells = await _repo.Get<DomainEntities.OperatingLines.OperatingLineCell>()
                    .Where(c => lineIds.Contains(c.FromOperatingLineId)).ToListAsync(ct);
                snapshot.OperatingLineCells = _mapper.Map<List<DTO.OperatingLines.OperatingLineCellDto>>(cells);
            }
            else
            {
                snapshot.OperatingLineCells = new List<DTO.OperatingLines.OperatingLineCellDto>();
            }
            ct.ThrowIfCancellationRequested();

            // Placement analyses travel with their whole feature graph; see
            // ExportPlacementAnalyses.
            snapshot.PlacementAnalyses = await ExportPlacementAnalyses(ProjectId, ct);

            // Strip sharing state - a copy isn't shared, and these contain secrets (share token,
            // access requests hold e-mails).
            snapshot.Project.Users = null;
            snapshot.Project.ShareToken = null;
            snapshot.Project.ShareExpires = null;
            snapshot.Project.ShareMemo = null;
            snapshot.Project.AccessRequests = null;

            return snapshot;
        }

        /// <summary>
        /// The lightweight listing behind the export/import dialog: the caller's projects they
        /// administer (archived ones only when asked for), limited to the requested ids and
        /// never carrying sharing state.
        /// </summary>
        public Task<List<ArchiveProjectEntry>> GetArchiveManifestEntries(Guid userId, bool includeArchived, IReadOnlyCollection<Guid> requestedIds)
        {
            // A null id list is rejected up front. An empty list still runs the queries and ends
            // in an empty manifest.
            ArgumentNullException.ThrowIfNull(requestedIds);

            // The caller must hold Administrator on their own ProjectUser row.
            var rows = _repo.Get<ProjectUser>().Where(pu => pu.UserId == userId && pu.Role.HasFlag(ProjectRole.Administrator));
            if (!includeArchived)
            {
                // Without includeArchived, only projects whose status has the Active flag are
                // listed.
                rows = rows.Where(pu => pu.Project.Status.HasFlag(ProjectState.Active));
            }

            // Runs as one query ordered by name, so the Index set below follows name order.
            var manifest = rows
                .Select(pu => new ArchiveProjectEntry
                {
                    Id = pu.Project.Id,
                    Name = pu.Project.Name,
                    Description = pu.Project.Description,
                    InstallationName = pu.Project.InstallationName,
                    ProjectLocation = pu.Project.ProjectLocation,
                    Organization = pu.Project.Organization,
                    Status = pu.Project.Status,
                    DateCreated = pu.Project.DateCreated
                })
                .OrderBy(e => e.Name)
                .ToList();

            // One ProjectUser row per (project,user) - duplicate rows would list a project twice,
            // so they are collapsed here.
            if (manifest.DistinctBy(e => e.Id).Count() != manifest.Count)
            {
                // The duplicate ids are gathered only for the log. DistinctBy then keeps the first
                // entry for each id, and all copies describe the same project.
                var dup = manifest.GroupBy(e => e.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                _logger.LogWarning("Archive manifest for user {UserId} collapsed duplicate ProjectUser rows for project(s) {ProjectIds}.", userId, dup);
                manifest = manifest.DistinctBy(e => e.Id).ToList();
            }

            // Only the requested projects that turned up in the caller's manifest. Requested
            // but not in the manifest means unknown, not theirs to export, or excluded by
            // includeArchived.
            var idSet = requestedIds.ToHashSet();
            // Filtering the manifest rather than the request keeps the name order, and ids outside
            // the caller's rights never reach the count query.
            var existing = manifest.Where(e => idSet.Contains(e.Id)).ToList();
            // Counted against the distinct requested ids. For example, a request for A, A and B
            // where only A is listed gives 2 - 1 = 1 dropped.
            var dropped = idSet.Count - existing.Count;
            if (dropped > 0)
            {
                _logger.LogInformation("Archive export for user {UserId} dropped {DroppedCount} requested project id(s) not present in their manifest (unknown, not theirs to export, or excluded by includeArchived).", userId, dropped);
            }
            manifest = existing;

            // One aggregate over all the manifest ids, not a correlated count per row.
            var projectIds = manifest.Select(e => e.Id).ToList();
            // A project with no features forms no group and so has no dictionary key, which is why
            // the loop below defaults to 0.
            var featureCounts = _repo.Get<MapFeature>()
                .Where(f => projectIds.Contains(f.HostProjectId))
                .GroupBy(f => f.HostProjectId)
                .Select(g => new { ProjectId = g.Key, Count = g.Count() })
                .ToDictionary(g => g.ProjectId, g => g.Count);
            // Index is the position in the final filtered list, so after dropping and
            // deduplication it runs from 0 to n-1 with no gaps.
            for (int i = 0; i < manifest.Count; i++)
            {
                manifest[i].Index = i;
                manifest[i].FeatureCount = featureCounts.TryGetValue(manifest[i].Id, out var count) ? count : 0;
            }

            // Every query above runs synchronously; the result is only wrapped to fit the Task
            // signature.
            return Task.FromResult(manifest);
        }

        /// <summary>
        /// The source name while it is free, else "&lt;name&gt; - Imported yyyy-MM-dd", with (2), (3)...
        /// appended while taken. Taken counts any of the owner's projects, including archived.
        /// </summary>
        private string ResolveImportName(string sourceName, Guid OwnerId)
        {
            // Null and whitespace-only names both trim to empty and fall back to the fixed
            // default.
            var baseName = (sourceName ?? string.Empty).Trim();
            if (baseName.Length == 0) { baseName = "Imported project"; sourceName = baseName; }

            // Names are compared trimmed and case-insensitively, so an existing " depot " takes
            // "Depot". A project where the owner has any role other than None counts.
            var taken = new HashSet<string>(
                _repo.Get<ProjectUser>().Where(pu => pu.UserId == OwnerId && pu.Role != ProjectRole.None)
                    .Select(pu => pu.Project.Name).ToList()
                    .Where(n => !string.IsNullOrEmpty(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // When the trimmed name is free, the name is returned as it was passed in, or the
            // default when the name was blank.
            if (!taken.Contains(baseName)) return sourceName!;

            // The date is the UTC date, so near midnight it can differ from the importer's local
            // date.
            var dated = $"{baseName} - Imported {DateTime.UtcNow:yyyy-MM-dd}";
            if (!taken.Contains(dated)) return dated;

            // The loop has no exit test but always ends, because the taken set is finite and each
            // candidate is new. For example, if "Depot", its dated form and the dated form with
            // (2) are all taken, it returns the dated form with (3).
            for (int n = 2; ; n++)
            {
                var candidate = $"{dated} ({n})";
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Recreates each exported placement analysis under the new project, with new ids for the
        /// set, its feature and every child. Links to operating lines and opposing features are
        /// remapped through the import's VersionableSet. Rows are only added here; ImportSnapshot
        /// saves them along with everything else.
        /// </summary>
        private async Task ImportPlacementAnalyses(List<PlacementAnalysisSnapshot> snapshots, Guid NewProjectId, VersionableSet versions)
        {
            var now = DateTime.UtcNow;
            foreach (var snap in snapshots)
            {
                // Entries without an analysis are skipped silently rather than rejected.
                if (snap?.Analysis == null) continue;

                // Pre-allocate ids so feature children can reference the new set/feature ids
                var newSetId = Guid.NewGuid();
                // The feature id is drawn even when the snapshot has no placement feature; it is
                // then not used.
                var newFeatureId = Guid.NewGuid();

                DomainEntities.PlacementAnalysis.PlacementFeature? trgFeature = null;
                // Every child collection defaults to empty when absent, so the new feature never
                // carries a null list. Operating line assignments and relationships take their
                // line and opposing feature ids from the VersionableSet, so those rows must
                // already be versioned.
                if (snap.PlacementFeature != null)
                {
                    var srcFeature = snap.PlacementFeature;
                    trgFeature = new DomainEntities.PlacementAnalysis.PlacementFeature
                    {
                        Id = newFeatureId,
                        PlacementAnalysisSetId = newSetId,
                        Name = srcFeature.Name,
                        FrontSide = srcFeature.FrontSide,
                        CustomStyle = srcFeature.CustomStyle,
                        Cats = srcFeature.Cats?.Select(c => new DomainEntities.PlacementAnalysis.PlacementFeatureCat
                        {
                            Id = Guid.NewGuid(),
                            HostFeatureId = newFeatureId,
                            Cat = c.Cat,
                            Criteria = c.Criteria,
                            Justification = c.Justification,
                            Notes = c.Notes
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementFeatureCat>(),
                        Attributes = srcFeature.Attributes?.Select(a => new DomainEntities.PlacementAnalysis.PlacementFeatureAttribute
                        {
                            Id = Guid.NewGuid(),
                            HostFeatureId = newFeatureId,
                            Criteria = a.Criteria,
                            Name = a.Name,
                            Value = a.Value
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementFeatureAttribute>(),
                        Explosives = srcFeature.Explosives?.Select(e =>
                        {
                            // The explosive's id is drawn first so that its own attributes can
                            // point at it.
                            var newExplosiveId = Guid.NewGuid();
                            return new DomainEntities.PlacementAnalysis.PlacementSitedExplosive
                            {
                                Id = newExplosiveId,
                                PlacementFeatureId = newFeatureId,
                                Criteria = e.Criteria,
                                Name = e.Name,
                                DisplayName = e.DisplayName,
                                Attributes = e.Attributes?.Select(a => new DomainEntities.PlacementAnalysis.PlacementExplosiveAttribute
                                {
                                    Id = Guid.NewGuid(),
                                    HostExplosiveId = newExplosiveId,
                                    Name = a.Name,
                                    Value = a.Value
                                }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementExplosiveAttribute>()
                            };
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementSitedExplosive>(),
                        Faces = srcFeature.Faces?.Select(f => new DomainEntities.PlacementAnalysis.PlacementFeatureFace
                        {
                            Id = Guid.NewGuid(),
                            ParentFeatureId = newFeatureId,
                            Name = f.Name,
                            Criteria = f.Criteria,
                            Segment = f.Segment,
                            Exposure = f.Exposure,
                            Barricaded = f.Barricaded
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementFeatureFace>(),
                        OperatingLineAssignments = srcFeature.OperatingLineAssignments?.Select(o => new DomainEntities.PlacementAnalysis.PlacementFeatureOperatingLine
                        {
                            Id = Guid.NewGuid(),
                            PlacementFeatureId = newFeatureId,
                            ProjectId = NewProjectId,
                            OperatingLineId = versions.GetNewId(o.OperatingLineId)
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementFeatureOperatingLine>(),
                        Relationships = srcFeature.Relationships?.Select(r => new DomainEntities.PlacementAnalysis.PlacementFeatureRelationship
                        {
                            Id = Guid.NewGuid(),
                            PlacementFeatureId = newFeatureId,
                            OpposingFeatureId = versions.GetNewId(r.OpposingFeatureId),
                            Criteria = r.Criteria,
                            Name = r.Name,
                            Direction = r.Direction,
                            Value = r.Value,
                            IsUserOverridden = r.IsUserOverridden,
                            BuildBatchId = r.BuildBatchId
                        }).ToList() ?? new List<DomainEntities.PlacementAnalysis.PlacementFeatureRelationship>()
                    };
                }

                // The set is stored as Pending and stale, with no batch and no start or end date,
                // so on the new project it counts as not yet run. Every set in one import shares
                // the same request time.
                var trgSet = new DomainEntities.PlacementAnalysis.PlacementAnalysisSet
                {
                    Id = newSetId,
                    Name = snap.Analysis.Name,
                    HostProjectId = NewProjectId,
                    PlacementRendererDef = snap.Analysis.PlacementRendererDef,
                    PlacementFeatureId = trgFeature?.Id,
                    PlacementFeature = trgFeature,
                    Status = Torridor.Business.DomainEntities.Analysis.AnalysisSet.AnalysisStatus.Pending,
                    BatchId = null,
                    RequestDate = now,
                    StartDate = null,
                    EndDate = null,
                    LastProjectEditTimestamp = null,
                    IsStale = true
                };

                await _repo.AddRangeAsync(trgSet);
            }
        }

        /// <summary>
        /// Loads every placement set of the project with the feature children named in the include
        /// paths, so the mapper sees the whole graph. A set with no feature exports a null
        /// PlacementFeature, and import then creates the set without one.
        /// </summary>
        private async Task<List<PlacementAnalysisSnapshot>> ExportPlacementAnalyses(Guid ProjectId, CancellationToken ct)
        {
            var analyses = await _repo
                .Get<DomainEntities.PlacementAnalysis.PlacementAnalysisSet>("PlacementFeature.Cats", "PlacementFeature.Attributes", "PlacementFeature.Explosives.Attributes", "PlacementFeature.Faces", "PlacementFeature.OperatingLineAssignments", "PlacementFeature.Relationships")
                .Where(s => s.HostProjectId == ProjectId).ToListAsync(ct);

            var result = new List<PlacementAnalysisSnapshot>();
            foreach (var analysis in analyses)
            {
                var analysisInfo = _mapper.Map<DTO.PlacementAnalysis.PlacementAnalysisInfo>(analysis);

                var featureInfo = analysis.PlacementFeature == null
                    ? null
                    : _mapper.Map<DTO.PlacementAnalysis.PlacementFeatureInfo>(analysis.PlacementFeature);

                result.Add(new PlacementAnalysisSnapshot
                {
                    Analysis = analysisInfo,
                    PlacementFeature = featureInfo
                });
            }

            return result;
        }

        /// <summary>
        /// Default display name for an imported layout without a name of its own.
        /// </summary>
        private static string LayoutNameForKind(string kind) => kind switch
        {
            "template" => "Template",
            "blaha" => "BLAHA",
            "path" => "Path",
            _ => "Grid"
        };

        /// <summary>
        /// Defaults missing collections to empty, rejects empty entries, duplicate ids and
        /// malformed layouts, maps old snapshots (v1, before the header carried SchemaVersion,
        /// and v2) onto the current shape, and validates the label and text fields.
        /// </summary>
        private static void NormaliseSnapshot(ProjectSnapshot template)
        {
            int schemaVersion = template.SchemaVersion ?? 1; // absent = v1 = before the header carried one
            // Only these four lists are defaulted. Features was already checked as non-null by the
            // caller, and the other lists may stay null, which HasNullElement treats as having no
            // empty entry.
            if (template.Project.Criteria == null) template.Project.Criteria = new();
            if (template.Project.Layers == null) template.Project.Layers = new();
            if (template.Decorations == null) template.Decorations = new();
            if (template.Drawings == null) template.Drawings = new();

            // A null entry would break the loops below, so it is rejected before any of them run.
            if (HasNullElement(template.Features))
                throw new TorridorValidationException("Not a valid Torridor project snapshot: a feature entry is empty.");
            if (HasNullElement(template.Project.Criteria) || HasNullElement(template.Project.Layers)
                || HasNullElement(template.Decorations) || HasNullElement(template.Drawings)
                || HasNullElement(template.TodoItems) || HasNullElement(template.OperatingLines)
                || HasNullElement(template.OperatingLineCells) || HasNullElement(template.Layouts))
                throw new TorridorValidationException("Not a valid Torridor project snapshot: it contains an empty entry.");

            foreach (var f in template.Features)
            {
                // Both relation lists are made non-null because ImportSnapshot later clears them
                // without a null check.
                if (f.RelationsAsPes == null) f.RelationsAsPes = new();
                if (f.RelationsAsEs == null) f.RelationsAsEs = new();
                if (HasNullElement(f.Cats) || HasNullElement(f.Faces) || HasNullElement(f.Attributes)
                    || HasNullElement(f.Explosives) || HasNullElement(f.RelationsAsPes))
                    throw new TorridorValidationException("Not a valid Torridor project snapshot: a feature contains an empty entry.");
                // The explosives list itself may stay null, but each explosive in it gets a
                // non-null attribute list.
                f.Explosives?.ForEach(e => e.Attributes ??= new());
            }

            // Ids are project-unique and the id lookups downstream index on them.
            if (template.Features.Select(f => f.Id).Distinct().Count() != template.Features.Count)
                throw new TorridorValidationException("Not a valid Torridor project snapshot: it contains duplicate feature ids.");

            // A null layout list is treated as empty, so the id set and the feature check below
            // still run.
            var layouts = template.Layouts ?? new List<LayoutDetails>();
            foreach (var layout in layouts)
            {
                // Kind must be one of Layout.Kinds, matched exactly. The name limit counts the
                // trimmed name, which matches the trim applied before a layout name is stored.
                if (string.IsNullOrWhiteSpace(layout.Kind) || !Layout.Kinds.Contains(layout.Kind))
                    throw new TorridorValidationException("Not a valid Torridor project snapshot: a layout has an unknown kind.");
                if ((layout.Name?.Trim().Length ?? 0) > Layout.NameMaxLength)
                    throw new TorridorValidationException("Not a valid Torridor project snapshot: a layout name is longer than 200 characters.");
                if (layout.Spec == null)
                    throw new TorridorValidationException("Not a valid Torridor project snapshot: a layout has no board.");
            }
            // Duplicate ids collapse in the set, so a set smaller than the list means two layouts
            // shared an id.
            var layoutIds = layouts.Select(l => l.Id).ToHashSet();
            if (layoutIds.Count != layouts.Count)
                throw new TorridorValidationException("Not a valid Torridor project snapshot: it contains duplicate layout ids.");
            // A null or empty LayoutId means the facility has no layout; any other value must name
            // a layout in this snapshot. For example, with only layout L1 present, a feature on L2
            // is rejected.
            if (template.Features.Any(f => f.LayoutId is { } l && l != Guid.Empty && !layoutIds.Contains(l)))
                throw new TorridorValidationException("Not a valid Torridor project snapshot: a facility belongs to a layout that is not in the snapshot.");

            // The two upgrades chain: a v1 snapshot runs both blocks, a v2 only the second, and a
            // v3 neither, so each upgrade sees the shape the previous one produced.
            if (schemaVersion < 2)
            {
                // Features, feature labels and layer styles from the v1 flat shape.
                LegacyFeatureFields.MapV1(template.Features);
                template.Project.FeatureLabels = LegacyLabelTemplates.Rewrite(template.Project.FeatureLabels);
                template.Project.Layers.ForEach(l => l.Styles = LegacyLabelTemplates.Rewrite(l.Styles));
            }

            if (schemaVersion < 3)
            {
                // Label placement from the v2 shape.
                template.Project.FeatureLabels = LegacyLabelPlacement.Rewrite(template.Project.FeatureLabels, LabelConfigLocation.FeatureLabels);
                template.Project.Layers.ForEach(l => l.Styles = LegacyLabelPlacement.Rewrite(l.Styles, LabelConfigLocation.LayerStyles));
            }

            // Whether the snapshot is old or current, its labels and text fields go through the
            // same validation the app paths use.
            LabelFieldLimits.ValidateFeatureLabels(template.Project.FeatureLabels, null);
            template.Project.Layers.ForEach(l => LabelFieldLimits.ValidateLayerStyles(l.Styles, null));
            template.Features.ForEach(f => LabelFieldLimits.ValidateLabelText(f.LabelText, null));
            // Narrative, installation description and submittal contact fields are normalised as
            // well as checked, and the normalised values are what get stored.
            template.Features.ForEach(f => f.FacilityNarrative = FacilityNarrativeLimits.NormaliseAndValidate(f.FacilityNarrative));
            template.Project.InstallationDescription = InstallationDescriptionLimits.NormaliseAndValidate(
                template.Project.InstallationDescription);
            SubmittalContactLimits.NormaliseAndValidate(template.Project);
        }

        /// <summary>
        /// Checks the snapshot's background map against this server. When it isn't available
        /// the project is imported without one and a warning is returned.
        /// </summary>
        private async Task<string?> ApplyBasemapFallbackAsync(ProjectSnapshot template)
        {
            var project = template.Project;
            // Without a basemap, any leftover URL is cleared so the two fields agree, and no
            // warning is due.
            if (project.Basemap == null)
            {
                project.BaseMapUrl = null;
                return null;
            }

            // Hosted imagery is found through the URL field: it must parse to an imagery id, and
            // the imagery component must allow attaching it.
            if (BaseMapTypes.IsHostedReference(project.Basemap.BasemapId))
            {
                string imageryRef;
                string reason;
                if (BaseMapTypes.TryParseHostedImageryId(project.BaseMapUrl, out var imageryId))
                {
                    var decision = await _imageryBo.GetAttachDecisionAsync(imageryId);
                    if (decision == BO.ImageryAttachDecision.Allowed)
                    {
                        // On success the URL is rewritten to the parsed id's string form.
                        project.BaseMapUrl = imageryId.ToString();
                        return null;
                    }
                    imageryRef = imageryId.ToString();
                    // Any refusal other than NotFound is reported as not attachable.
                    reason = decision == BO.ImageryAttachDecision.NotFound ? "not found or deleted" : "not attachable by the importer";
                }
                else if (string.IsNullOrWhiteSpace(project.BaseMapUrl))
                {
                    imageryRef = "(none)";
                    reason = "missing";
                }
                else
                {
                    // Only the URL's length is logged, not its content.
                    imageryRef = $"(malformed, {project.BaseMapUrl.Length} chars)";
                    reason = "malformed";
                }
                _logger.LogInformation("Snapshot import of project {SourceProjectId}: hosted imagery reference {ImageryRef} is {Reason}; importing without a background map.", project.Id, imageryRef, reason);
                ClearBasemap(project);
                // The import still goes ahead; the caller gets the warning to pass on.
                return HostedImageryUnavailableWarning;
            }

            // Other options name this server's own basemap rows.
            var basemapId = project.Basemap.BasemapId;
            // Any other basemap id must match an existing BaseMap row on this server.
            if (!await _repo.Get<BaseMap>().AnyAsync(b => b.BaseMapId == basemapId))
            {
                _logger.LogInformation("Snapshot import of project {SourceProjectId}: basemap {BasemapId} does not exist on this server; importing without a background map.", project.Id, basemapId);
                ClearBasemap(project);
                return BasemapUnavailableWarning;
            }
            return null;
        }

        /// <summary>
        /// Whether the new owner may choose a background map on the imported project
        /// themselves: writer on the project, writer system role, and the project active.
        /// </summary>
        private async Task<bool> CanChooseBasemapAsync(Guid projectId, Guid userId)
        {
            // All conditions are checked in one query on the owner's row of the new project. Each
            // mask test needs every bit of ProjectWriter, and the status must equal Active
            // exactly, so a status with extra flags fails.
            return await _repo.Get<ProjectUser>().AnyAsync(pu =>
                pu.ProjectId == projectId
                && pu.UserId == userId
                && (pu.Role & ProjectRole.ProjectWriter) == ProjectRole.ProjectWriter
                && (pu.User.SystemRole & SystemRole.ProjectWriter) == SystemRole.ProjectWriter
                && pu.Project.Status == ProjectState.Active);
        }

        /// <summary>
        /// The basemap fields null together.
        /// </summary>
        private static void ClearBasemap(ProjectDetailsDto project)
        {
            project.Basemap = null;
            project.BaseMapUrl = null;
        }

        /// <summary>
        /// Warnings returned when an imported project's background map had to be dropped.
        /// </summary>
        internal const string HostedImageryUnavailableWarning = "No background map was set: this project's Hosted Imagery isn't available to you on this server.";
        internal const string BasemapUnavailableWarning = "No background map was set: this project's background map isn't available on this server.";

        /// <summary>Appended to the missing-background-map warnings when the importer could still choose one themselves.</summary>
        internal const string ChooseBasemapHint = " Choose one under Map Background in the legend.";
        /// <summary>
        /// A null list passes; only a null element fails.
        /// </summary>
        private static bool HasNullElement<T>(List<T>? list) where T : class => list != null && list.Any(x => x == null);

        /// <summary>
        /// Creates a new project from the snapshot and returns its id with any warnings. The
        /// snapshot object is rewritten in place as ids are versioned, so after the call it no
        /// longer carries the exported ids.
        /// </summary>
        public async Task<SnapshotImportResult> ImportSnapshot(ProjectSnapshot template, Guid OwnerId, ImportNameMode Mode)
        {
            // Checked before the null test so a file from a newer version gets the upgrade
            // message. With a null template the comparison is false and the next check throws.
            if (template?.SchemaVersion > CurrentSnapshotSchemaVersion)
                throw new TorridorValidationException("This project file was created by a newer version of Torridor. Update Torridor to import it.");

            if (template?.Project == null || template.Features == null)
                throw new TorridorValidationException("Not a valid Torridor project snapshot.");

            // Runs before anything else reads the lists, since the code below relies on the
            // defaults it sets.
            NormaliseSnapshot(template);

            // The project must carry a parsable geographic origin point.
            var geo = template.Project.WktGeographicOriginPoint;
            Geometry? geoGeom = null;
            if (!string.IsNullOrWhiteSpace(geo))
            {
                // Any WKT parse error is swallowed, so a missing, unparsable or non-point value
                // all end at the same validation error.
                try { geoGeom = new WKTReader().Read(geo); }
                catch { /* malformed - falls through to the throw below */ }
            }
            if (geoGeom is not Point)
                throw new TorridorValidationException("Not a valid Torridor project snapshot: the project has no valid geographic origin point.");

            var result = new SnapshotImportResult();
            // Resolved before the project exists. It holds whichever of the two basemap warnings
            // was returned, or null.
            string? hostedImageryDroppedWarning = await ApplyBasemapFallbackAsync(template);

            // Drawn outside the try so the cleanup in catch can delete this project by id.
            var NewProjectId = Guid.NewGuid();
            // Nothing is persisted until every row has been added: one save at the end.
            using var changeDetection = _repo.SuspendChangeDetection();

            try
            {
                // The set starts with the old-to-new project id pair and gains pairs as each group
                // of entities is versioned, so the order of the steps below decides which lookups
                // can succeed.
                var @new = new VersionableSet(template.Project.Id, NewProjectId);

                // The new project records the source project as its parent.
                template.Project.ParentId = template.Project.Id;
                template.Project.Id = NewProjectId;
                // Copy skips the free-name search. Only Import keeps the resolved name
                // as final and preserves the archived status and creation date.
                template.Project.Name = Mode == ImportNameMode.Copy
                    ? $"[{template.Project.Name} Copy ]"
                    : ResolveImportName(template.Project.Name, OwnerId);

                // Each criterion gets a new id and keeps the old one as its ParentId.
                template.Project.Criteria.ForEach(c =>
                {
                    c.ParentId = c.Id;
                    c.Id = Guid.NewGuid();
                });

                // Only Import passes options. Copy passes null, which leaves name handling, status
                // and creation date to Add's defaults.
                var newProject = await _projectEditService.Add(
                    template.Project,
                    Mode == ImportNameMode.Import
                        ? new ProjectAddOptions { NameIsFinal = true, PreserveArchivedStatus = true, PreserveDateCreated = true }
                        : null);

                // The hint is appended only when the owner can choose a basemap on the new
                // project, and that check needs the project to exist.
                if (hostedImageryDroppedWarning != null)
                    result.Warnings.Add(await CanChooseBasemapAsync(newProject.Id, OwnerId)
                        ? hostedImageryDroppedWarning + ChooseBasemapHint
                        : hostedImageryDroppedWarning);

                // Layers are versioned before layouts because the layout specs look up the new
                // layer ids.
                @new.VersionEntities(template.Project.Layers);
                var newLayers = _mapper.Map<List<MapLayer>>(template.Project.Layers);
                newLayers.ForEach(l =>
                {
                    l.HostProjectId = NewProjectId;
                });
                await _repo.AddRangeAsync(newLayers.ToArray());

                // Layouts before the features; a layout's layer ids are remapped to this project's.
                if (template.Layouts != null && template.Layouts.Count > 0)
                {
                    // Each old layer id in a layout spec is looked up in the set; an id with no
                    // pair is passed to Remap as null instead of failing.
                    @new.VersionEntities(template.Layouts);
                    var layouts = template.Layouts.Select(dto => new Layout
                    {
                        Id = dto.Id, HostProjectId = NewProjectId, Kind = dto.Kind,
                        Name = string.IsNullOrWhiteSpace(dto.Name) ? LayoutNameForKind(dto.Kind) : dto.Name.Trim(),
                        Spec = Helpers.LayoutSpecLayerIds.Remap(
                            dto.Spec, oid => @new.TryGetNewId(oid, out var nid) ? nid : null)
                    }).ToArray();
                    await _repo.AddRangeAsync(layouts);
                }

                // Operating lines, and the cells between them, before the features that link to them.
                if (template.OperatingLines != null && template.OperatingLines.Any())
                {
                    // Lines are versioned before their cells, feature links and placement
                    // assignments are built, since all of these look up the new line ids.
                    @new.VersionEntities(template.OperatingLines);
                    var opLines = template.OperatingLines.Select(dto => new DomainEntities.OperatingLines.OperatingLine
                    {
                        Id = dto.Id, ProjectId = NewProjectId, Name = dto.Name, Priority = dto.Priority
                    }).ToArray();
                    await _repo.AddRangeAsync(opLines);

                    if (template.OperatingLineCells != null && template.OperatingLineCells.Any())
                    {
                        var cells = template.OperatingLineCells.Select(dto =>
                        {
                            var a = @new.GetNewId(dto.FromId);
                            var b = @new.GetNewId(dto.ToId);
                            // Swapping puts the smaller id first, so lines x and y give the same
                            // stored pair whichever way round the snapshot listed them.
                            if (a.CompareTo(b) > 0) (a, b) = (b, a); // canonical order of the pair
                            return new DomainEntities.OperatingLines.OperatingLineCell
                            {
                                Id = Guid.NewGuid(), FromOperatingLineId = a, ToOperatingLineId = b,
                                Criteria = dto.Criteria, Value = dto.Value
                            };
                        }).ToArray();
                        await _repo.AddRangeAsync(cells);
                    }
                }

                // Relations are taken off the features while they are added, then restored
                // with the partner ids remapped and synced once every feature exists.
                var partnersByFeature = template.Features
                    .Where(f => f.RelationsAsPes != null && f.RelationsAsPes.Any())
                    .Select(f => new { pes = f, relations = f.RelationsAsPes!.ToList() })
                    .ToList();
                // Both relation lists are emptied so features are added without relations. Only
                // the PES lists were copied beforehand for restoring.
                template.Features.ForEach(f => { f.RelationsAsPes!.Clear(); f.RelationsAsEs!.Clear(); });

                var snapshotFeatureIds = template.Features.Select(f => f.Id).ToHashSet();

                // Version all feature ids before any are added, so references resolve whichever
                // order the features arrive in.
                template.Features.ForEach(f => f.VersionFeatureDetails(@new));

                // Built after versioning, so its keys are the new feature ids that f.Id returns in
                // the link loop below.
                var opIds = template.Features.ToDictionary(f => f.Id, f => f.OperatingLineIds ?? new List<Guid>());
                // Line ids are taken off the DTOs before AddRange and come back as separate link
                // rows with remapped line ids.
                template.Features.ForEach(f => f.OperatingLineIds = null);

                // ToArray runs AddRange at once and keeps the added entities, which the relation
                // sync below looks up by id.
                var fAdds = _featureEditService.AddRange(template.Features, NewProjectId, null, true).ToArray();

                partnersByFeature.ForEach(p =>
                {
                    p.pes.RelationsAsPes = p.relations;
                    p.pes.RelationsAsPes.ForEach(r =>
                    {
                        // Id is reset so each restored relation counts as new, and the partner id
                        // is moved to that feature's new id.
                        r.Id = Guid.Empty;
                        r.OtherFeatureId = @new.GetNewId(r.OtherFeatureId);
                    });
                });

                // Validated only after every feature id exists and every partner id has been
                // remapped.
                _featureEditService.NormaliseAndValidateRelations(template.Features, NewProjectId, true);

                partnersByFeature.ForEach(p =>
                {
                    // p.pes.Id was versioned in place, so it matches the new id on the added
                    // entity; First throws if nothing matches.
                    var pesEntity = fAdds.First(f => f.Id == p.pes.Id);
                    _featureEditService.SyncRelationsAsPes(p.pes, pesEntity, null);
                });

                // Each feature gets its own operating line links, re-linked to this project's lines.
                var opFeatureLinks = new List<DomainEntities.OperatingLines.FeatureOperatingLine>();
                foreach (var f in template.Features)
                {
                    // Every feature is a key, and one without lines has an empty list, so it adds
                    // no links.
                    if (opIds.TryGetValue(f.Id, out var lineIds))
                        foreach (var oldId in lineIds)
                            opFeatureLinks.Add(new DomainEntities.OperatingLines.FeatureOperatingLine
                            {
                                Id = Guid.NewGuid(), FeatureId = f.Id,
                                OperatingLineId = @new.GetNewId(oldId),
                                ProjectId = NewProjectId
                            });
                }
                if (opFeatureLinks.Any())
                    await _repo.AddRangeAsync(opFeatureLinks.ToArray());

                // Runs after operating lines and features are versioned, because the analyses
                // remap ids through the same set.
                if (template.PlacementAnalyses != null && template.PlacementAnalyses.Any())
                    await ImportPlacementAnalyses(template.PlacementAnalyses, NewProjectId, @new);

                // Decorations and drawings are versioned, mapped and moved onto the new project
                // the same way as the layers.
                @new.VersionEntities(template.Decorations);
                var newDecorations = _mapper.Map<List<Decoration>>(template.Decorations);
                newDecorations.ForEach(d =>
                {
                    d.HostProjectId = NewProjectId;
                });
                await _repo.AddRangeAsync(newDecorations.ToArray());

                @new.VersionEntities(template.Drawings);
                var newDrawings = _mapper.Map<List<Drawing>>(template.Drawings);
                newDrawings.ForEach(d =>
                {
                    d.HostProjectId = NewProjectId;
                });
                await _repo.AddRangeAsync(newDrawings.ToArray());

                if (template.TodoItems != null && template.TodoItems.Any())
                {
                    // A parent id referenced by a single item and absent from the snapshot keeps
                    // its original value after versioning.
                    var parentIds = template.TodoItems.Select(t => t.ParentId).ToList();
                    var known = template.TodoItems.Select(t => t.Id).ToHashSet();
                    // Counts how many items name each non-empty parent. For example, items A and B
                    // with parent X and item C with parent Y give X=2 and Y=1. If Y is not an item
                    // id, C gets Y back after versioning, while A and B keep whatever versioning
                    // set.
                    var occurrences = parentIds.Where(o => o.HasValue && o.Value != Guid.Empty)
                        .GroupBy(o => o!.Value).ToDictionary(g => g.Key, g => g.Count());
                    @new.VersionEntities(template.TodoItems);
                    for (int i = 0; i < parentIds.Count; i++)
                    {
                        // occurrences has a key for every non-empty parent, so this lookup always
                        // finds one.
                        if (parentIds[i] is { } p && p != Guid.Empty && occurrences[p] == 1 && !known.Contains(p))
                            template.TodoItems[i].ParentId = p;
                    }
                    var newTodos = _mapper.Map<List<TodoItem>>(template.TodoItems);
                    // A feature link is remapped only when that feature was in the snapshot. Any
                    // other non-empty id is cleared to null, and an empty id is left as it is.
                    newTodos.ForEach(t =>
                    {
                        t.HostProjectId = NewProjectId;
                        // Only a feature in this very snapshot keeps its link.
                        if (t.FeatureId.HasValue && t.FeatureId.Value != Guid.Empty)
                            t.FeatureId = snapshotFeatureIds.Contains(t.FeatureId.Value) ? @new.GetNewId(t.FeatureId.Value) : null;
                    });
                    await _repo.AddRangeAsync(newTodos.ToArray());
                }

                // The single save that stores every row added above.
                await _repo.SaveChangesAsync();

                result.ProjectId = newProject.Id;

                return result;
            }
            catch (Exception ex)
            {
                // Every added row is still in the change tracker, so it is cleared before the
                // partially imported project is deleted.
                changeDetection.Dispose();
                _repo.ClearChangeTracker();
                try
                {
                    // Removes whatever the project edit service already stored under the new id. A
                    // failure here is only logged, so the original error still reaches the caller.
                    await _projectEditService.Delete(NewProjectId);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "Failed to clean up partially imported project {ProjectId}.", NewProjectId);
                }

                // A KeyNotFoundException, which is what a missing id pair surfaces as, is reported
                // as a snapshot error. Anything else is rethrown unchanged with its original
                // stack.
                if (ex is KeyNotFoundException)
                    throw new TorridorValidationException("Not a valid Torridor project snapshot: it references a layer, feature or operating line that is not in the snapshot.");

                throw;
            }
        }
    }
}
