/*
 * Saves a layout's own fields and its member features as one undoable command; this part holds the
 * dependencies, the payload keys, the post-commit notifications and the two path-layout checks.
 * For a path layout, PrecheckPath runs first with nothing locked: it checks the posted spec, hint
 * sizes, the vertex budget and each changed shape, and returns a PathSaveCheck record.
 * CheckPathInLock takes that record once the project's feature write lock is held. It weighs the
 * posted name, target and categories against both the base the client saw and the stored row, then
 * hands the final name and spec back through its ref parameters. The notification helpers log any
 * failure instead of throwing, because the edit is already committed when they run.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using System.Text.RegularExpressions;

namespace Torridor.Business.Commands.Feature;

/// <summary>Saves a layout edit as one atomic, undoable action: the layout's own fields plus the member features.</summary>
public partial class EditLayoutCommand : IDisposable, IEditLayoutCommand, ICommand
{
    /// <summary>The total features a single save may send, updates and adds together.</summary>
    public const int MaxBatch = 250;

    /// <summary>The most paths a path layout may hold before a save that would grow it is refused.</summary>
    public const int MaxPaths = 50;

    /// <summary>The most vertices one save may add to its paths in all.</summary>
    public const int MaxPathVertices = 200_000;

    /// <summary>
    /// These texts are shared by the validation and conflict exceptions below; the conflict code
    /// travels with LayoutConflictMessage so a conflict exception carries a code beside its text.
    /// </summary>
    public const string NotMemberMessage = "That facility is not part of this layout.";
    public const string ReopenMessage = "Reopen the layout and save again.";
    public const string LayoutConflictCode = "layout-conflict";
    public const string LayoutConflictMessage = "This layout's settings were changed elsewhere. Reopen the layout.";
    /// <summary>
    /// The 50 in this text repeats MaxPaths, so a change to one needs the same change to the other.
    /// </summary>
    public const string MaxPathsMessage = "A path layout can have at most 50 paths.";
    /// <summary>
    /// The 200,000 in this text repeats MaxPathVertices, so a change to one needs the same change
    /// to the other.
    /// </summary>
    public const string VertexBudgetMessage = "This save changes too many path vertices (at most 200,000). Save fewer paths at a time.";
    public const string HintTooLargeMessage = "A path's layout data is too large to save.";
    public const string TargetLayerMessage = "Every path must be on the layout's target layer.";
    public const string NotPathLayoutMessage = "That layout is not a path layout.";
    public const string UndoCreateWithOthersMessage = "This layout can't be undone: paths were added to it after it was created. Delete those paths, or delete the layout instead.";
    public const string TargetLayerMissingMessage = "Choose a target layer: the layout's target is not a facility or background layer of this project.";

    /// <summary>
    /// Reads, deletes, updates and adds features for Do, Undo and Redo.
    /// </summary>
    public IFeatureBusinessObject FeatureBo { get; private set; }

    public ICommandSerializer Serializer { get; private set; }

    public ITorridorRepository Repository { get; private set; }

    public INotificationService NotificationService { get; private set; }

    /// <summary>The layers' edit rule, used by the partner push after an update.</summary>
    public IFeatureEditService FeatureEditService { get; private set; }

    /// <summary>Maps update rows to the <c>FeatureDetails</c> shape the partner push reads.</summary>
    public IMapper Mapper { get; private set; }

    /// <summary>
    /// The notify helpers read this with ?. because Dispose sets it to null.
    /// </summary>
    public ILogger<EditLayoutCommand> Logger { get; private set; }

    /// <summary>The per-project feature write lock the edits are read, merged and written under.</summary>
    public IFeatureWriteGate WriteGate { get; private set; }

    /// <summary>
    /// Every dependency is injected here, and Dispose sets every one back to null.
    /// </summary>
    public EditLayoutCommand(IFeatureBusinessObject featureBo, ICommandSerializer Serializer, ITorridorRepository Repository, INotificationService NotificationService, IFeatureEditService FeatureEditService, IMapper Mapper, ILogger<EditLayoutCommand> Logger, IFeatureWriteGate WriteGate)
    {
        this.FeatureBo = featureBo;
        this.Serializer = Serializer;
        this.Repository = Repository;
        this.NotificationService = NotificationService;
        this.FeatureEditService = FeatureEditService;
        this.Mapper = Mapper;
        this.Logger = Logger;
        this.WriteGate = WriteGate;
    }

    /// <summary>
    /// Only drops the references and disposes none of them, so any later Do, Undo or Redo call on
    /// this instance meets null members.
    /// </summary>
    public void Dispose()
    {
        FeatureBo = null;
        Serializer = null;
        Repository = null;
        NotificationService = null;
        FeatureEditService = null;
        Mapper = null;
        Logger = null;
        WriteGate = null;
    }

    /// <summary>
    /// These keys index the serializer payload. Do and VersionProjectEntities write the full set,
    /// and Undo and Redo read it back, so renaming a key leaves records already written under the
    /// old key unfound.
    /// </summary>
    private static string ProjectIdKey = "host-project";
    private static string UpdateTemplatesKey = "update-templates";
    private static string OriginalFeaturesKey = "original-features";
    private static string AddTemplatesKey = "add-templates";
    private static string AddedIdsKey = "added-ids";
    private static string DeletedFeaturesKey = "deleted-features";
    private static string DeletedIdsKey = "deleted-ids";
    private static string LayoutIdKey = "layout-id";
    private static string LayoutKindKey = "layout-kind";
    private static string LayoutNameKey = "layout-name";
    private static string LayoutSpecKey = "layout-spec";
    /// <summary>
    /// True when Do created the layout: Undo then deletes the row and Redo adds it again.
    /// </summary>
    private static string LayoutCreatedKey = "layout-created";
    private static string OriginalLayoutKindKey = "original-layout-kind";
    private static string OriginalLayoutNameKey = "original-layout-name";
    private static string OriginalLayoutSpecKey = "original-layout-spec";
    /// <summary>
    /// These three flags are read through ReadRowWritten and ReadFieldsWritten, which fall back
    /// when a record lacks them.
    /// </summary>
    private static string LayoutRowWrittenKey = "layout-row-written";
    private static string LayoutNameWrittenKey = "layout-name-written";
    private static string LayoutSpecWrittenKey = "layout-spec-written";

    /// <summary>
    /// Matches either token in any letter case; with the layout name North, "Path {Layout} A"
    /// becomes "Path North A".
    /// </summary>
    private static readonly Regex LayoutNameToken = new Regex("\\{layout\\}|\\[LAYOUT\\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Skips a null or empty list. A failure is logged and not rethrown.
    /// </summary>
    private async Task notifyAdded(Guid projectId, IReadOnlyList<FeatureDetails> added)
    {
        if (added == null || added.Count == 0) { return; }
        try { await NotificationService.NotifyFeaturesAdded(projectId, added); }
        catch (Exception ex) { Logger?.LogWarning(ex, "EditLayoutCommand: post-commit feature-added notification failed for project {ProjectId}", projectId); }
    }

    /// <summary>
    /// Skips a null or empty sequence. A failure is logged and not rethrown.
    /// </summary>
    private async Task notifyDeleted(Guid projectId, IEnumerable<FeatureInfo> deleted)
    {
        if (deleted == null || !deleted.Any()) { return; }
        try { await NotificationService.NotifyFeaturesDeleted(projectId, deleted); }
        catch (Exception ex) { Logger?.LogWarning(ex, "EditLayoutCommand: post-commit feature-deleted notification failed for project {ProjectId}", projectId); }
    }

    /// <summary>
    /// Sends the updated features, then the partner sync push for TouchedPartnerIds. Both share one
    /// try, so a throw from the first call skips the push.
    /// </summary>
    private async Task notifyUpdated(Guid projectId, FeatureUpdateResult result)
    {
        if (result?.Features == null || !result.Features.Any()) { return; }
        try
        {
            await NotificationService.NotifyFeaturesUpdated(projectId, result.Features);
            await PartnerSyncPush.NotifyPartnersSynced(NotificationService, Repository, FeatureEditService, Mapper,
                Logger, nameof(EditLayoutCommand), projectId, result.TouchedPartnerIds);
        }
        catch (Exception ex) { Logger?.LogWarning(ex, "EditLayoutCommand: post-commit feature-updated notification failed for project {ProjectId}", projectId); }
    }

    /// <summary>A spec admitted for this save, with the project's shape facts its filters and fit are checked against.</summary>
    /// <param name="Spec">The spec this save posted.</param>
    /// <param name="TargetLayerId">Its target, the layer a path facility must belong to.</param>
    /// <param name="SpecJson">The spec's stored form.</param>
    /// <param name="Checked">The shapes already checked against the spec, so they are checked just once.</param>
    /// <param name="PostedName">The name the request saved.</param>
    /// <param name="BaseName">The name this save was based on.</param>
    /// <param name="BaseTarget">The target this save was based on.</param>
    /// <param name="BaseCats">The categories this save was based on.</param>
    /// <param name="Upgrades">The members whose version-one hint this save upgrades, by id.</param>
    private sealed record PathSaveCheck(PathSpecRead Spec, Guid TargetLayerId, string SpecJson, HashSet<(string Wkt, string Hint)> Checked, string PostedName, string BaseName, Guid? BaseTarget, IReadOnlyDictionary<string, string> BaseCats, Dictionary<Guid, PathHintRead> Upgrades);

    /// <summary>The shape checks a save still owes that can run with nothing locked.</summary>
    private PathSaveCheck PrecheckPath(EditLayoutRequest request, IReadOnlyList<FeatureEdit> edits, IReadOnlyList<FeatureDetails> adds, Guid HostProjectId)
    {
        // A member counts as changed when it has no base (a new path) or when its wkt differs from
        // the base's wkt under ordinal comparison.
        static bool ShapeChanged((FeatureDetails Feature, FeatureDetails Base) member)
            => member.Base == null || !string.Equals(member.Feature.wkt, member.Base.wkt, StringComparison.Ordinal);

        // Only Srid and ProjectionDef are read. A missing project passes srid 0 and a null
        // definition to the metres check.
        var projection = Repository.Get<Project>().Where(item => item.Id == HostProjectId)
            .Select(item => new { item.Srid, item.ProjectionDef }).FirstOrDefault();
        if (!PathLayoutCheck.ProjectionIsMetres(projection?.Srid ?? 0, projection?.ProjectionDef))
        {
            throw new TorridorValidationException("A path layout needs a map projection in metres.");
        }
        // A version-one spec comes from an outdated client: the client asks to reload.
        var spec = PathLayoutRead.ReadSpec(request.Spec, PathLayoutRead.MaxSpecLength);
        if (spec?.Version == 1)
        {
            throw new TorridorValidationException("Torridor was updated. Reload the page and try again.");
        }
        // The target must parse as a Guid and must not be Guid.Empty.
        if (spec == null || !Guid.TryParse(spec.TargetLayerId, out var targetLayerId) || targetLayerId == Guid.Empty)
        {
            throw new TorridorValidationException("A path layout needs a centerline, a width, and a target layer.");
        }
        // Counts only this save's adds and edits. The stored members are counted against the same
        // cap later, under the lock.
        if (adds.Count + edits.Count > MaxPaths)
        {
            throw new TorridorValidationException(MaxPathsMessage);
        }
        // Adds are paired with a null base, so ShapeChanged and hintChanged below always treat
        // them as changed.
        var members = adds.Select(add => (Feature: add, Base: (FeatureDetails)null))
            .Concat(edits.Select(edit => (edit.Feature, edit.Base))).ToList();
        // Hint length is checked before any hint is parsed.
        if (members.Any(member => (member.Feature.LayoutHint?.Length ?? 0) > PathLayoutRead.MaxHintLength))
        {
            throw new TorridorValidationException(HintTooLargeMessage);
        }
        // Only changed shapes spend the budget: three changed paths of 80,000 vertices each total
        // 240,000 and are refused, while unchanged paths cost nothing.
        if (members.Where(ShapeChanged).Sum(member => PathLayoutRead.VertexCount(member.Feature.wkt)) > MaxPathVertices)
        {
            throw new TorridorValidationException(VertexBudgetMessage);
        }
        // Holds each parsed hint at the same index as its member, so the next loop can pair them
        // by i.
        var pathInputs = new List<PathHintRead>(members.Count);
        foreach (var (feature, before) in members)
        {
            // A posted hint must be readable and must not be version-one. A version-one hint on
            // the base is handled by the upgrade branch below.
            var read = PathLayoutRead.ReadHint(feature.LayoutHint);
            if (read == null || read.Legacy)
            {
                throw new TorridorValidationException("A path layout needs a centerline, a width, and a target layer.");
            }
            // The layer is checked only for new members and for members whose layer changed. A
            // member that stays on its existing layer passes even when that layer is not the
            // target.
            if ((before == null || feature.LayerId != before.LayerId) && feature.LayerId != targetLayerId)
            {
                throw new TorridorValidationException(TargetLayerMessage);
            }
            pathInputs.Add(read);
        }
        // Records the (wkt, hint) pairs that passed CheckShape, so CheckPathInLock can skip
        // checking the same pair again after the merge.
        var checkedShapes = new HashSet<(string Wkt, string Hint)>();
        var upgrades = new Dictionary<Guid, PathHintRead>();
        for (var i = 0; i < members.Count; i += 1)
        {
            var member = members[i];
            // CheckHint runs for every member, changed or not. It also yields the shape that
            // CheckShape compares the wkt against.
            var error = PathLayoutCheck.CheckHint(pathInputs[i], out var checkedShape);
            if (error != null) { throw new TorridorValidationException(error); }
            var hintChanged = member.Base == null || !string.Equals(member.Feature.LayoutHint, member.Base.LayoutHint, StringComparison.Ordinal);
            if (ShapeChanged(member) || hintChanged)
            {
                // A hint-only change over a version-one hint is an upgrade, checked later against the stored spec.
                if (!ShapeChanged(member) && (PathLayoutRead.ReadHint(member.Base.LayoutHint)?.Legacy ?? false))
                {
                    // Base is never null here, because an unchanged shape implies a base exists.
                    // The hint is queued for CheckPathInLock and skips CheckShape.
                    upgrades[member.Feature.Id] = pathInputs[i];
                    continue;
                }
                error = PathLayoutCheck.CheckShape(member.Feature.wkt, checkedShape, pathInputs[i].WidthM);
                if (error != null) { throw new TorridorValidationException(error); }
                // A null wkt or hint is stored as "", matching the substitution CheckPathInLock
                // uses when it looks the pair up.
                checkedShapes.Add((member.Feature.wkt ?? "", member.Feature.LayoutHint ?? ""));
            }
        }
        // An unparsable base target becomes null, so it then equals only a stored spec that also
        // has no readable target.
        Guid? baseTarget = Guid.TryParse(request.BaseTargetLayerId, out var parsedBase) ? parsedBase : null;
        // SpecJson is rebuilt from the parsed target and categories, so Do stores this form rather
        // than the raw posted spec. Names are trimmed, and a null name becomes "".
        return new PathSaveCheck(spec, targetLayerId, PathLayoutRead.WriteSpec(targetLayerId, spec.Cats), checkedShapes, request.Name?.Trim() ?? "", request.BaseName?.Trim() ?? "", baseTarget, request.BaseCats ?? new Dictionary<string, string>(), upgrades);
    }

    /// <summary>The stored spec's shape checks and name rule, run with the project's feature write lock held.</summary>
    private void CheckPathInLock(PathSaveCheck check, Layout stored, Guid layoutId, Guid HostProjectId, IReadOnlyList<FeatureEdit> edits, IReadOnlyList<FeatureDetails> adds, GateResult gate, List<FeatureDetails> originals, List<FeatureDetails> merged, List<FeatureDetails> deletedOriginals, ref string name, ref string spec)
    {
        // An existing layout of another kind cannot be saved as a path layout.
        if (stored != null && stored.Kind != "path") { throw new TorridorValidationException(NotPathLayoutMessage); }
        // The stored spec is read under the stored-length limit, not the posted one.
        var storedSpec = stored == null ? null : PathLayoutRead.ReadSpec(stored.Spec, PathLayoutRead.MaxStoredSpecLength);
        if (stored != null && storedSpec == null) { throw new TorridorValidationException("A path layout needs a centerline, a width, and a target layer."); }
        Guid? storedTarget = storedSpec != null && Guid.TryParse(storedSpec.TargetLayerId, out var parsed) ? parsed : null;
        IReadOnlyDictionary<string, string> storedCats = storedSpec?.Cats ?? new Dictionary<string, string>();
        // Every updated and deleted feature must already carry this layout's id.
        if (originals.Any(original => original.LayoutId != layoutId) || deletedOriginals.Any(original => original.LayoutId != layoutId))
        {
            throw new TorridorValidationException(NotMemberMessage);
        }
        // An existing layout's member ids and hints are read fresh under the lock. A new layout
        // starts with none.
        List<(Guid Id, string LayoutHint)> members;
        if (stored != null)
        {
            members = Repository.Get<MapFeature>()
                .Where(feature => feature.LayoutId == layoutId && feature.HostProjectId == HostProjectId)
                .Select(feature => new { feature.Id, feature.LayoutHint }).AsEnumerable()
                .Select(feature => (feature.Id, feature.LayoutHint)).ToList();
        }
        else { members = new List<(Guid Id, string LayoutHint)>(); }
        // Deleted ids free their slots: 48 stored, 3 deleted and 5 added gives 50, which is
        // allowed.
        var deleted = deletedOriginals.Select(original => original.Id).ToHashSet();
        // the members not deleted by this save, plus its new paths: the cap is up against both
        if (adds.Count > 0 && members.Count(member => !deleted.Contains(member.Id)) + adds.Count > MaxPaths)
        {
            throw new TorridorValidationException(MaxPathsMessage);
        }
        var postedTarget = check.TargetLayerId;
        var postedCats = check.Spec.Cats;
        var baseTarget = check.BaseTarget;
        var baseCats = check.BaseCats;
        // Each field resolves independently against base and stored, and any conflict is raised
        // once all three have been resolved.
        Guid finalTarget;
        IReadOnlyDictionary<string, string> finalCats;
        string finalName;
        if (stored == null)
        {
            // A new layout has nothing stored, so the posted values stand.
            finalTarget = postedTarget;
            finalCats = postedCats;
            finalName = name;
        }
        else
        {
            // Set when a field this save changed had also been changed elsewhere.
            var undone = false;
            var posted = check.PostedName;
            var baseName = check.BaseName;
            var storedName = stored.Name?.Trim() ?? "";
            // a name saved back unchanged keeps the stored one; a rename over a name changed elsewhere loses
            if (posted == baseName || posted == storedName) { finalName = stored.Name ?? ""; }
            else
            {
                // With base "A" and stored "B", posting "C" is a conflict. Posting "A" keeps "B"
                // without one.
                undone |= storedName != baseName;
                finalName = NormalizeLayoutName(posted);
            }
            // Same rule for the target: a posted target equal to base or stored keeps the stored
            // one, or the posted one when the stored spec has none.
            if (postedTarget == baseTarget || postedTarget == storedTarget) { finalTarget = storedTarget ?? postedTarget; }
            else
            {
                undone |= storedTarget != baseTarget;
                finalTarget = postedTarget;
            }
            // Categories are compared with SameCats, under the same keep-stored rule.
            if (PathLayoutRead.SameCats(postedCats, baseCats) || PathLayoutRead.SameCats(postedCats, storedCats)) { finalCats = storedCats; }
            else
            {
                undone |= !PathLayoutRead.SameCats(storedCats, baseCats);
                finalCats = postedCats;
            }
            // a save that adds paths needs the target and categories it was based on to still stand
            if (adds.Count > 0 && (storedTarget != baseTarget || !PathLayoutRead.SameCats(storedCats, baseCats)))
            {
                undone = true;
            }
            // One conflict exception covers all three fields and the added-paths rule.
            if (undone) { throw new TorridorConflictException(LayoutConflictMessage, LayoutConflictCode); }
        }
        // The resolved name and spec reach Do through the ref parameters.
        name = finalName;
        spec = PathLayoutRead.WriteSpec(finalTarget, finalCats);
        // The target is looked up only for a new layout, a changed target or added paths. It must
        // be a facility-shapes or background-shapes layer of this project.
        if ((stored == null || finalTarget != storedTarget || adds.Count > 0)
            && !Repository.Get<MapLayer>().Any(layer => layer.Id == finalTarget && layer.HostProjectId == HostProjectId &&
                (layer.LayerType == MapLayerType.FacilityShapes || layer.LayerType == MapLayerType.BackgroundShapes)))
        {
            throw new TorridorValidationException(TargetLayerMissingMessage);
        }
        // Brackets are stripped from the value that fills the token, and only new paths' names are
        // rewritten here.
        var naming = finalName.Replace("[", "").Replace("]", "").Trim();
        ApplyLayoutNameToken(adds, naming);
        // Supplies the posted wkt of each upgraded member.
        var editByFeatureId = edits.ToDictionary(edit => edit.Feature.Id, edit => edit.Feature);
        // An upgraded version-one hint that still matches the stored version-one spec's line needs no check.
        foreach (var (featureId, upgrade) in check.Upgrades)
        {
            // The check is skipped only when the stored spec is version-one, the centerline is the
            // same line and the width is within 1e-6 m.
            if (!(storedSpec?.Version == 1) || !PathLayoutCheck.SameLine(upgrade.CenterlineWkt, storedSpec.V1CenterlineWkt)
                || !(Math.Abs(upgrade.WidthM - storedSpec.V1WidthMetres) <= 1e-6))
            {
                // Because of ??, CheckShape runs only when CheckHint returns no error.
                var shapeError = PathLayoutCheck.CheckHint(upgrade, out var upgradeShape)
                    ?? PathLayoutCheck.CheckShape(editByFeatureId[featureId].wkt, upgradeShape, upgrade.WidthM);
                if (shapeError != null)
                {
                    // Over a stored spec that is no longer version-one, the failure is reported as
                    // a conflict; otherwise it is a validation error.
                    if (storedSpec != null && storedSpec.Version != 1)
                    {
                        throw new TorridorConflictException(LayoutConflictMessage, LayoutConflictCode);
                    }
                    throw new TorridorValidationException(shapeError);
                }
            }
        }
        var originalById = originals.ToDictionary(original => original.Id);
        // a member this save changed may not leave the target layer or drop one of the layout's categories
        foreach (var row in merged)
        {
            // Only merged rows whose gate outcome has both Mine and MineChanged set are held to
            // this rule.
            if (gate != null && gate.ShapeGroups.TryGetValue(row.Id, out var outcome) && outcome.Mine && outcome.MineChanged)
            {
                var original = originalById[row.Id];
                // Leaving counts only when the original was on the final target; a row never on it
                // isn't caught here.
                var leftTarget = original.LayerId == finalTarget && row.LayerId != finalTarget;
                // A category is dropped when the original had a final category pair and the merged
                // row lacks it.
                var droppedCat = PathLayoutRead.CanonicalCats(finalCats).Any(cat =>
                    (original.Cats ?? new List<FeatureDetails.FeatureCatInfo>()).Any(x => x.Criteria == cat.Key && x.Cat == cat.Value)
                    && !(row.Cats ?? new List<FeatureDetails.FeatureCatInfo>()).Any(x => x.Criteria == cat.Key && x.Cat == cat.Value));
                if (leftTarget || droppedCat)
                {
                    throw new TorridorConflictException(LayoutConflictMessage, LayoutConflictCode);
                }
            }
        }
        // Merged rows can carry geometry that PrecheckPath never saw. A row whose wkt differs from
        // its original and whose pair is not already in Checked is counted and checked again, with
        // a long running total.
        long vertices = 0;
        foreach (var row in merged)
        {
            if (gate != null && gate.ShapeGroups.TryGetValue(row.Id, out var outcome) && outcome.Mine &&
                !string.Equals(row.wkt, originalById[row.Id].wkt, StringComparison.Ordinal) &&
                !check.Checked.Contains((row.wkt ?? "", row.LayoutHint ?? "")))
            {
                vertices += PathLayoutRead.VertexCount(row.wkt);
                // Fails as soon as the running total passes the limit.
                if (vertices > MaxPathVertices) { throw new TorridorValidationException(VertexBudgetMessage); }
                var read = PathLayoutRead.ReadHint(row.LayoutHint);
                if (read == null || read.Legacy)
                {
                    throw new TorridorValidationException("A path facility's shape does not match its centerline and width. Rebuild the path and save again.");
                }
                if ((PathLayoutCheck.CheckHint(read, out var checkedShape) ?? PathLayoutCheck.CheckShape(row.wkt, checkedShape, read.WidthM)) != null)
                {
                    throw new TorridorValidationException("A path facility's shape does not match its centerline and width. Rebuild the path and save again.");
                }
            }
        }
        // A new layout has no stored members to carry along.
        if (stored == null)
        {
            return;
        }
        var mergedById = merged.ToDictionary(row => row.Id);
        // Remaining members leave out deleted ones and those whose stored hint can't be read.
        var remaining = members.Where(member => !deleted.Contains(member.Id))
            .Select(member => (member.Id, Hint: PathLayoutRead.ReadHint(member.LayoutHint)))
            .Where(member => member.Hint != null).ToList();
        // a target or category change must carry every remaining member along in this same save
        if (finalTarget != storedTarget || !PathLayoutRead.SameCats(finalCats, storedCats))
        {
            foreach (var (memberId, _) in remaining)
            {
                // Each remaining member must be in this save and on the final target, or the
                // client is told to reopen.
                if (!mergedById.TryGetValue(memberId, out var row) || row.LayerId != finalTarget)
                {
                    throw new TorridorValidationException(ReopenMessage);
                }
                foreach (var (criteria, cat) in PathLayoutRead.CanonicalCats(finalCats))
                {
                    if (!(row.Cats ?? new List<FeatureDetails.FeatureCatInfo>()).Any(x => x.Criteria == criteria && x.Cat == cat))
                    {
                        throw new TorridorValidationException(ReopenMessage);
                    }
                }
            }
        }
        // saving a version-one layout must upgrade every version-one member with it
        if (storedSpec?.Version == 1)
        {
            // Each remaining version-one member must appear in the merge with a hint that is no
            // longer version-one.
            foreach (var legacyMember in remaining.Where(member => member.Hint.Legacy))
            {
                var upgraded = mergedById.TryGetValue(legacyMember.Id, out var row) ? PathLayoutRead.ReadHint(row.LayoutHint) : null;
                if (upgraded == null || upgraded.Legacy)
                {
                    throw new TorridorValidationException(ReopenMessage);
                }
            }
        }
    }
}
