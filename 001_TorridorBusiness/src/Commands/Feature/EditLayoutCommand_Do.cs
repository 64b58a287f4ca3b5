/*
 * Runs the layout command's Do, Undo, Redo and re-versioning, plus small helpers they share. Do
 * validates the request, stamps the layout id on every update and add, and inside one transaction
 * takes the project's feature lock. It then creates or rewrites the layout row, deletes, updates
 * and adds features, and records originals, templates and layout fields under the payload keys.
 * Undo reverses the features and then deletes or restores the layout. Redo restores the layout
 * before replaying the features in Do's order. Notifications run only after each commit.
 * VersionProjectEntities remaps the ids in the recorded payload and writes it back under the same
 * keys.
 */
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Services;

namespace Torridor.Business.Commands.Feature;

public partial class EditLayoutCommand
{
    /// <summary>
    /// Returns the result plus the serialized payload that Undo and Redo read later.
    /// </summary>
    public async Task<CommandResult<EditLayoutResult>> Do(EditLayoutRequest request, Guid HostProjectId)
    {
        // A null Edits list is treated as a stale client. Adds and Deletes may be null and count
        // as empty.
        var updates = request?.Edits;
        if (updates == null)
        {
            throw new TorridorValidationException("Torridor was updated. Reload the page and try again.");
        }
        // project the updates out: a missing entry is as malformed as a missing list
        var updateFeatures = updates.Select(edit => edit?.Feature).ToList();
        var adds = request?.Adds ?? new List<FeatureDetails>();
        var deleteIds = request?.Deletes ?? new List<Guid>();
        // Updates and adds share the 250 cap; deletes are not counted.
        if (updateFeatures.Count + adds.Count > MaxBatch)
        {
            throw new TorridorValidationException($"A layout save can include at most {MaxBatch} facilities.");
        }
        // A null or empty layout id means this save creates the layout.
        var newLayer = request?.LayoutId is not { } posted || posted == Guid.Empty;
        // Creating a layout needs at least one change, while an existing layout may be saved with
        // none.
        if (newLayer && updateFeatures.Count == 0 && adds.Count == 0 && deleteIds.Count == 0)
        {
            throw new TorridorValidationException("Edit Layout requires at least one update, add, or delete.");
        }
        var layoutKind = request?.Kind?.Trim();
        var layoutSpec = request?.Spec;
        if (layoutKind == null || !Layout.Kinds.Contains(layoutKind) || string.IsNullOrWhiteSpace(layoutSpec))
        {
            throw new TorridorValidationException("Edit Layout requires a layout kind and board.");
        }
        if (updateFeatures.Any(feature => feature == null) || adds.Any(feature => feature == null))
        {
            throw new TorridorValidationException("This save request is not valid. Reload the page and try again.");
        }
        // Only updates are checked against deletes; adds are not.
        var deleteIdSet = deleteIds.ToHashSet();
        if (updateFeatures.Any(feature => deleteIdSet.Contains(feature.Id)))
        {
            throw new TorridorValidationException("A layout save cannot both update and delete a facility.");
        }
        var isPath = layoutKind == "path";
        PathSaveCheck pathCheck = null;
        string layoutName;
        if (isPath)
        {
            // A path save is prechecked before the transaction opens. The posted spec is replaced
            // by the rebuilt one. An existing layout's name stays "" until CheckPathInLock sets
            // it.
            pathCheck = PrecheckPath(request, updates, adds, HostProjectId);
            layoutSpec = pathCheck.SpecJson;
            layoutName = newLayer ? NormalizeLayoutName(request.Name) : "";
        }
        else
        {
            // A non-path name is normalized now and fills the token in update and add names.
            layoutName = NormalizeLayoutName(request?.Name);
            ApplyLayoutNameToken(updateFeatures, layoutName);
            ApplyLayoutNameToken(adds, layoutName);
        }
        var layoutId = newLayer ? Guid.NewGuid() : request.LayoutId.Value;
        // Every update and add is bound to the layout before the merge reads them.
        foreach (var feature in updateFeatures)
        {
            feature.LayoutId = layoutId;
        }
        foreach (var feature in adds)
        {
            feature.LayoutId = layoutId;
        }
        // Any throw rolls the whole save back and rethrows, so no partial layout or feature write
        // remains.
        using var transaction = Repository.BeginTransaction("do-edit-layout");
        try
        {
            var merged = new List<FeatureDetails>();
            var originals = new List<FeatureDetails>();
            GateResult gate = null;
            // With updates, LockReadMerge takes the lock and returns merged rows and originals.
            // Without them the lock is taken directly, so deletes and adds also run under it.
            if (updates.Count > 0)
            {
                gate = await WriteGate.LockReadMerge(HostProjectId, updates, MergeScope.Full, request.Resolutions, isPath);
                merged = gate.Merged;
                originals = gate.Originals;
                // relations to facilities this save deletes go with them
                foreach (var row in merged)
                {
                    // Merged rows drop relations to facilities this save deletes.
                    row.RelationsAsPes?.RemoveAll(relation => deleteIdSet.Contains(relation.OtherFeatureId));
                    row.RelationsAsEs?.RemoveAll(relation => deleteIdSet.Contains(relation.OtherFeatureId));
                }
            }
            else
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
            }
            // Path-layout deletes are narrowed to ids present in this project, and unknown ids
            // drop out without error.
            if (isPath && deleteIds.Count > 0)
            {
                deleteIds = Repository.Get<MapFeature>()
                    .Where(feature => deleteIds.Contains(feature.Id) && feature.HostProjectId == HostProjectId)
                    .Select(feature => feature.Id).ToList();
            }
            // Deleted features are read before deletion, for the undo record and the notification.
            var deletedOriginals = deleteIds.Count == 0 ? new List<FeatureDetails>()
                : (await FeatureBo.Get(HostProjectId, deleteIds)).ToList();
            string originalLayoutKind = null;
            string originalLayoutName = null;
            string originalLayoutSpec = null;
            // These flags start true; only a path save of an existing layout can clear them.
            var rowWritten = true;
            var nameWritten = true;
            var specWritten = true;
            if (newLayer)
            {
                if (isPath)
                {
                    CheckPathInLock(pathCheck, null, layoutId, HostProjectId, updates, adds, gate, originals, merged, deletedOriginals, ref layoutName, ref layoutSpec);
                }
                // The new layout row is saved before any feature is written.
                Repository.Add(new Layout { Id = layoutId, HostProjectId = HostProjectId, Kind = layoutKind, Name = layoutName, Spec = layoutSpec });
                await Repository.SaveChangesAsync();
            }
            else
            {
                var stored = LayoutInProject(layoutId, HostProjectId) ?? throw new TorridorValidationException("That layout is not in this project.");
                // The stored values are kept for Undo before anything changes.
                originalLayoutKind = stored.Kind;
                originalLayoutName = stored.Name;
                originalLayoutSpec = stored.Spec;
                if (isPath)
                {
                    CheckPathInLock(pathCheck, stored, layoutId, HostProjectId, updates, adds, gate, originals, merged, deletedOriginals, ref layoutName, ref layoutSpec);
                    // Ordinal comparisons: a rename with an unchanged spec gives nameWritten true
                    // and specWritten false, so Undo restores only the name.
                    nameWritten = !string.Equals(stored.Name, layoutName, StringComparison.Ordinal);
                    specWritten = !string.Equals(stored.Spec, layoutSpec, StringComparison.Ordinal);
                    rowWritten = nameWritten || specWritten;
                }
                if (rowWritten)
                {
                    // A non-path save of an existing layout always rewrites kind, name and spec.
                    stored.Kind = layoutKind;
                    stored.Name = layoutName;
                    stored.Spec = layoutSpec;
                    Repository.Update(stored);
                    await Repository.SaveChangesAsync();
                }
            }
            if (deleteIds.Count > 0)
            {
                // Deletes run before updates and adds.
                await FeatureBo.Delete(HostProjectId, deleteIds, false);
            }
            FeatureUpdateResult updateResult = null;
            List<FeatureDetails> updated;
            if (merged.Count == 0)
            {
                updated = new List<FeatureDetails>();
            }
            else
            {
                updateResult = await FeatureBo.Update(HostProjectId, merged, false, false);
                updated = updateResult.Features.ToList();
            }
            List<FeatureDetails> added = adds.Count == 0 ? new List<FeatureDetails>()
                : (await FeatureBo.Add(HostProjectId, adds, false, false)).Features.ToList();
            Serializer.SerializeObject(originals, OriginalFeaturesKey);
            Serializer.SerializeObject(merged, UpdateTemplatesKey);
            Serializer.SerializeObject(added, AddTemplatesKey);
            // Added ids come from Add's results, not from the request.
            Serializer.SerializeObject(added.Select(f => f.Id).ToList(), AddedIdsKey);
            Serializer.SerializeObject(deletedOriginals, DeletedFeaturesKey);
            Serializer.SerializeObject(deletedOriginals.Select(f => f.Id).ToList(), DeletedIdsKey);
            Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            Serializer.SerializeObject(layoutId, LayoutIdKey);
            Serializer.SerializeObject(layoutKind, LayoutKindKey);
            Serializer.SerializeObject(layoutName, LayoutNameKey);
            Serializer.SerializeObject(layoutSpec, LayoutSpecKey);
            Serializer.SerializeObject(newLayer, LayoutCreatedKey);
            // For a created layout these are null and are recorded as "".
            Serializer.SerializeObject(originalLayoutKind ?? "", OriginalLayoutKindKey);
            Serializer.SerializeObject(originalLayoutName ?? "", OriginalLayoutNameKey);
            Serializer.SerializeObject(originalLayoutSpec ?? "", OriginalLayoutSpecKey);
            Serializer.SerializeObject(rowWritten, LayoutRowWrittenKey);
            Serializer.SerializeObject(nameWritten, LayoutNameWrittenKey);
            Serializer.SerializeObject(specWritten, LayoutSpecWrittenKey);
            CommandPayloadSchema.WriteSchemaVersion(Serializer);
            // With 2 updated, 1 added and 3 deleted, the description reads Edit layout "North" (6
            // features).
            var count = updated.Count + added.Count + deleteIds.Count;
            var action = newLayer ? "New layout" : "Edit layout";
            // Commit comes before any notification, so a failed notification can't undo the save.
            await transaction.CommitAsync();
            await notifyDeleted(HostProjectId, deletedOriginals);
            await notifyAdded(HostProjectId, added);
            await notifyUpdated(HostProjectId, updateResult);
            return new CommandResult<EditLayoutResult>
            {
                Result = new EditLayoutResult
                {
                    Layout = new LayoutDetails { Id = layoutId, Kind = layoutKind, Name = layoutName, Spec = layoutSpec },
                    Updated = updated,
                    Added = added,
                    Deleted = deleteIds
                },
                CommandType = typeof(IEditLayoutCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = $"{action} \"{layoutName}\" ({count} feature{(count == 1 ? "" : "s")})",
                TargetProjectId = HostProjectId
            };
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public async Task Undo()
    {
        // Every value comes from the payload Do or VersionProjectEntities recorded, and null lists
        // become empty.
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var addedIds = Serializer.DeSerializeObject<List<Guid>>(AddedIdsKey) ?? new List<Guid>();
        var added = CommandPayloadSchema.ReadFeatures(Serializer, AddTemplatesKey) ?? new List<FeatureDetails>();
        var originals = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey) ?? new List<FeatureDetails>();
        var deleted = CommandPayloadSchema.ReadFeatures(Serializer, DeletedFeaturesKey) ?? new List<FeatureDetails>();
        var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);
        var created = Serializer.DeSerializeObject<bool>(LayoutCreatedKey);
        var kind = Serializer.DeSerializeObject<string>(LayoutKindKey);
        (var nameWritten, var specWritten) = ReadFieldsWritten();
        using var transaction = Repository.BeginTransaction("undo-edit-layout");
        try
        {
            // The lock is taken inside the transaction before anything is read.
            await Repository.LockProjectFeatures(HostProjectId, true);
            // A created path layout can't be undone while it holds a member this save neither
            // added nor updated, because removing the layout would leave that member behind.
            if (created && kind == "path")
            {
                // undoing a created path layout would delete paths that were added to it later
                var ownIds = addedIds.Concat(originals.Select(f => f.Id)).ToList();
                var membersElsewhere = Repository.Get<MapFeature>()
                    .Any(feature => feature.LayoutId == layoutId && feature.HostProjectId == HostProjectId && !ownIds.Contains(feature.Id));
                if (membersElsewhere)
                {
                    throw new TorridorValidationException(UndoCreateWithOthersMessage);
                }
            }
            // Added features are deleted, originals are restored by update, then deleted features
            // are added back.
            if (addedIds.Count > 0)
            {
                await FeatureBo.Delete(HostProjectId, addedIds, false);
            }
            FeatureUpdateResult restoredUpdate = null;
            if (originals.Count > 0)
            {
                restoredUpdate = await FeatureBo.Update(HostProjectId, originals, true, true);
            }
            List<FeatureDetails> restored = deleted.Count == 0 ? new List<FeatureDetails>()
                : (await FeatureBo.Add(HostProjectId, deleted, true, false)).Features.ToList();
            // A created layout is deleted; otherwise only the fields Do actually wrote are
            // restored.
            if (created)
            {
                DeleteLayout(layoutId, HostProjectId);
            }
            else if (nameWritten || specWritten)
            {
                RestoreLayout(layoutId, HostProjectId, Serializer.DeSerializeObject<string>(OriginalLayoutKindKey), ReadLayoutName(OriginalLayoutNameKey), Serializer.DeSerializeObject<string>(OriginalLayoutSpecKey), nameWritten, specWritten);
            }
            // One save covers the layout changes made above.
            await Repository.SaveChangesAsync();
            await transaction.CommitAsync();
            // Features this command added are reported deleted, and restored features are reported
            // added.
            await notifyDeleted(HostProjectId, added);
            await notifyAdded(HostProjectId, restored);
            await notifyUpdated(HostProjectId, restoredUpdate);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Redo restores the layout first, then deletes, updates and adds, the same order Do used.
    /// </summary>
    public async Task Redo()
    {
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var updates = CommandPayloadSchema.ReadFeatures(Serializer, UpdateTemplatesKey) ?? new List<FeatureDetails>();
        var adds = CommandPayloadSchema.ReadFeatures(Serializer, AddTemplatesKey) ?? new List<FeatureDetails>();
        var deleteIds = Serializer.DeSerializeObject<List<Guid>>(DeletedIdsKey) ?? new List<Guid>();
        var removed = CommandPayloadSchema.ReadFeatures(Serializer, DeletedFeaturesKey) ?? new List<FeatureDetails>();
        var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);
        var created = Serializer.DeSerializeObject<bool>(LayoutCreatedKey);
        var kind = Serializer.DeSerializeObject<string>(LayoutKindKey);
        var name = ReadLayoutName(LayoutNameKey);
        var spec = Serializer.DeSerializeObject<string>(LayoutSpecKey);
        (var nameWritten, var specWritten) = ReadFieldsWritten();
        using var transaction = Repository.BeginTransaction("redo-edit-layout");
        try
        {
            await Repository.LockProjectFeatures(HostProjectId, true);
            // A created layout is added back and saved before any feature is written.
            if (created)
            {
                Repository.Add(new Layout { Id = layoutId, HostProjectId = HostProjectId, Kind = kind, Name = name, Spec = spec });
                await Repository.SaveChangesAsync();
            }
            else if (nameWritten || specWritten)
            {
                RestoreLayout(layoutId, HostProjectId, kind, name, spec, nameWritten, specWritten);
            }
            if (deleteIds.Count > 0)
            {
                await FeatureBo.Delete(HostProjectId, deleteIds, false);
            }
            FeatureUpdateResult redoneUpdate = null;
            if (updates.Count > 0)
            {
                // The recorded merged rows are written again as they were after Do.
                redoneUpdate = await FeatureBo.Update(HostProjectId, updates, true, false);
            }
            List<FeatureDetails> addedNow = adds.Count == 0 ? new List<FeatureDetails>()
                : (await FeatureBo.Add(HostProjectId, adds, true, false)).Features.ToList();
            // Restored layout fields are saved here; a created layout was already saved above.
            if (!created)
            {
                await Repository.SaveChangesAsync();
            }
            await transaction.CommitAsync();
            await notifyDeleted(HostProjectId, removed);
            await notifyAdded(HostProjectId, addedNow);
            await notifyUpdated(HostProjectId, redoneUpdate);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Rewrites every recorded id through versionDictionary, then records the whole payload again.
    /// </summary>
    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        var updates = CommandPayloadSchema.ReadFeatures(Serializer, UpdateTemplatesKey) ?? new List<FeatureDetails>();
        var originals = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey) ?? new List<FeatureDetails>();
        var adds = CommandPayloadSchema.ReadFeatures(Serializer, AddTemplatesKey) ?? new List<FeatureDetails>();
        var deleted = CommandPayloadSchema.ReadFeatures(Serializer, DeletedFeaturesKey) ?? new List<FeatureDetails>();
        var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);
        var layoutKind = Serializer.DeSerializeObject<string>(LayoutKindKey);
        var layoutName = ReadLayoutName(LayoutNameKey);
        var layoutSpec = Serializer.DeSerializeObject<string>(LayoutSpecKey);
        var created = Serializer.DeSerializeObject<bool>(LayoutCreatedKey);
        var originalLayoutKind = Serializer.DeSerializeObject<string>(OriginalLayoutKindKey);
        var originalLayoutName = ReadLayoutName(OriginalLayoutNameKey);
        var originalLayoutSpec = Serializer.DeSerializeObject<string>(OriginalLayoutSpecKey);
        var rowWritten = ReadRowWritten();
        (var nameWritten, var specWritten) = ReadFieldsWritten();
        // The layout id is versioned through a LayoutDetails wrapper and read back from layout.Id
        // when saved.
        var layout = new LayoutDetails { Id = layoutId };
        versionDictionary.VersionEntity(layout);
        // Layer ids in the spec are remapped, and an id without a mapping gives null to Remap.
        layoutSpec = LayoutSpecLayerIds.Remap(layoutSpec, id => versionDictionary.TryGetNewId(id, out var mapped) ? mapped : (Guid?)null);
        // A created layout records "" here, so the remap is skipped.
        if (!string.IsNullOrEmpty(originalLayoutSpec))
        {
            originalLayoutSpec = LayoutSpecLayerIds.Remap(originalLayoutSpec, id => versionDictionary.TryGetNewId(id, out var mapped) ? mapped : (Guid?)null);
        }
        // Every recorded feature list is versioned in place.
        foreach (var template in updates.Concat(originals).Concat(adds).Concat(deleted))
        {
            DtoVersionExtensions.VersionFeatureDetails(template, versionDictionary);
        }
        Serializer.SerializeObject(originals, OriginalFeaturesKey);
        Serializer.SerializeObject(updates, UpdateTemplatesKey);
        Serializer.SerializeObject(adds, AddTemplatesKey);
        // Added and deleted id lists are rebuilt from the versioned templates, so they match the
        // new ids.
        Serializer.SerializeObject(adds.Select(f => f.Id).ToList(), AddedIdsKey);
        Serializer.SerializeObject(deleted, DeletedFeaturesKey);
        Serializer.SerializeObject(deleted.Select(f => f.Id).ToList(), DeletedIdsKey);
        // The project id is replaced with the target project.
        Serializer.SerializeObject(ProjectId, ProjectIdKey);
        Serializer.SerializeObject(layout.Id, LayoutIdKey);
        Serializer.SerializeObject(layoutKind, LayoutKindKey);
        Serializer.SerializeObject(layoutName, LayoutNameKey);
        Serializer.SerializeObject(layoutSpec, LayoutSpecKey);
        Serializer.SerializeObject(created, LayoutCreatedKey);
        Serializer.SerializeObject(originalLayoutKind, OriginalLayoutKindKey);
        Serializer.SerializeObject(originalLayoutName, OriginalLayoutNameKey);
        Serializer.SerializeObject(originalLayoutSpec, OriginalLayoutSpecKey);
        Serializer.SerializeObject(rowWritten, LayoutRowWrittenKey);
        Serializer.SerializeObject(nameWritten, LayoutNameWrittenKey);
        Serializer.SerializeObject(specWritten, LayoutSpecWrittenKey);
        CommandPayloadSchema.WriteSchemaVersion(Serializer);
        return Serializer.SerializationData;
    }

    /// <summary>Whether undo rewrites the stored row; a record written without the flag assumes it does.</summary>
    private bool ReadRowWritten()
        => !Serializer.TryDeSerializeObject<bool>(LayoutRowWrittenKey, out var rowWritten) || rowWritten;

    /// <summary>Whether undo rewrites the stored name/spec; a record without the flags falls back to the row flag.</summary>
    private (bool NameWritten, bool SpecWritten) ReadFieldsWritten()
    {
        // A record with the row flag false and no field flags gives false for both name and spec.
        var inherited = ReadRowWritten();
        var nameWritten = Serializer.TryDeSerializeObject<bool>(LayoutNameWrittenKey, out var written) ? written : inherited;
        var specWritten = Serializer.TryDeSerializeObject<bool>(LayoutSpecWrittenKey, out var writtenSpec) ? writtenSpec : inherited;
        return (nameWritten, specWritten);
    }

    private Layout LayoutInProject(Guid layoutId, Guid projectId)
        => Repository.Get<Layout>().FirstOrDefault(layout => layout.Id == layoutId && layout.HostProjectId == projectId);

    /// <summary>A string out of the recorded payload, empty when the record says nothing.</summary>
    private string ReadLayoutName(string key)
        => Serializer.TryDeSerializeObject<string>(key, out var value) ? value ?? "" : "";

    /// <summary>The one place a save's layout name is checked.</summary>
    private static string NormalizeLayoutName(string name)
    {
        // Trims, then rejects an empty name, brackets, and a length over Layout.NameMaxLength; "
        // North  " returns "North".
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new TorridorValidationException("A layout needs a name.");
        }
        if (trimmed.IndexOf('[') >= 0 || trimmed.IndexOf(']') >= 0)
        {
            throw new TorridorValidationException("A layout name cannot include brackets.");
        }
        if (trimmed.Length > Layout.NameMaxLength)
        {
            throw new TorridorValidationException("A layout name can be at most 200 characters.");
        }
        return trimmed;
    }

    /// <summary>Replaces the layout name token wherever it sits in a feature's name.</summary>
    private static void ApplyLayoutNameToken(IEnumerable<FeatureDetails> features, string layoutName)
    {
        // Null features and empty names are skipped. The replacement is a lambda, so a '$' in the
        // layout name is copied as written, not read as a substitution.
        foreach (var feature in features)
        {
            if (!string.IsNullOrEmpty(feature?.Name))
            {
                feature.Name = LayoutNameToken.Replace(feature.Name, _ => layoutName);
            }
        }
    }

    /// <summary>Puts a layout's recorded name and spec back; a layout that is gone is left alone.</summary>
    private void RestoreLayout(Guid layoutId, Guid projectId, string kind, string name, string spec, bool restoreName = true, bool restoreSpec = true)
    {
        // A layout missing from this project is skipped without error.
        var layout = LayoutInProject(layoutId, projectId);
        if (layout == null)
        {
            return;
        }
        // Kind is restored together with the spec.
        if (restoreSpec)
        {
            layout.Kind = kind;
            layout.Spec = spec;
        }
        if (restoreName)
        {
            layout.Name = name ?? "";
        }
        // Only marks the row; the caller saves it.
        Repository.Update(layout);
    }

    /// <summary>Removes a created layout again; a missing row is left alone.</summary>
    private void DeleteLayout(Guid layoutId, Guid projectId)
    {
        // A layout missing from this project is skipped; the caller saves the delete.
        var layout = LayoutInProject(layoutId, projectId);
        if (layout == null)
        {
            return;
        }
        Repository.Delete(layout);
    }
}
