/*
 * Deletes a layout as an undoable command. The member features are detached, not deleted, and the
 * command records what Undo needs to rebuild the layout. Do runs inside a transaction under the
 * project feature lock: it captures the layout's fields and member ids, clears membership, deletes
 * the row, saves, and writes that state to Serializer before committing. Undo, Redo and
 * VersionProjectEntities read the same Serializer keys, so Do (or stored serialization data) must
 * be in place before they run. Each path notifies other clients only after its commit succeeds.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.Commands.Feature
{
    // Deletes a layout. The layout's member features get their LayoutId cleared
    // (they stay in the project as standalone features) and the layout row is removed.
    // Undo re-creates the layout with its original id and restores membership; Redo deletes it again.
    public class DeleteLayoutCommand : IDisposable, IDeleteLayoutCommand
    {
        public ICommandSerializer Serializer { get; private set; }
        public ITorridorRepository Repository { get; private set; }
        public Torridor.Business.Services.NotificationHub.INotificationService NotificationService { get; private set; }
        public Torridor.Business.Services.IFeatureEditService FeatureEditService { get; private set; }
        public IMapper Mapper { get; private set; }
        public ILogger<DeleteLayoutCommand> Logger { get; private set; }

        /// <summary>
        /// Slot names in the serialized command state. Do and VersionProjectEntities write all six
        /// keys; Undo and VersionProjectEntities read them back, and Redo reads only the project
        /// and layout ids.
        /// </summary>
        private static string ProjectIdKey = "host-project";
        private static string LayoutIdKey = "layout-id";
        private static string LayoutKindKey = "layout-kind";
        private static string LayoutNameKey = "layout-name";
        private static string LayoutSpecKey = "layout-spec";
        private static string MemberIdsKey = "member-ids";

        public DeleteLayoutCommand(ITorridorRepository Repository, ICommandSerializer Serializer,
            INotificationService NotificationService, IFeatureEditService FeatureEditService,
            IMapper Mapper, ILogger<DeleteLayoutCommand> Logger)
        {
            this.Repository = Repository;
            this.Serializer = Serializer;
            this.NotificationService = NotificationService;
            this.FeatureEditService = FeatureEditService;
            this.Mapper = Mapper;
            this.Logger = Logger;
        }

        /// <summary>
        /// Only drops the references to the injected services; it does not dispose them.
        /// </summary>
        public void Dispose()
        {
            Repository = null;
            Serializer = null;
            NotificationService = null;
            FeatureEditService = null;
            Mapper = null;
            Logger = null;
        }

        /// <summary>Notify other clients, post-commit and best-effort, that these member features' layer membership changed.</summary>
        private async Task notifySynced(Guid projectId, IReadOnlyList<MapFeature> members)
        {
            // A null or empty member list sends nothing. Mapping or notification errors are logged
            // and swallowed, so a failed notice never undoes or fails a command that has already
            // committed.
            if (members == null || members.Count == 0) return;
            try
            {
                var details = Mapper.Map<List<FeatureDetails>>(members);
                await NotificationService.NotifyFeaturesSynced(projectId, details);
            }
            catch (Exception e) { Logger?.LogWarning(e, "DeleteLayoutCommand: post-commit feature sync failed for project {ProjectId}", projectId); }
        }

        /// <summary>
        /// The project's features are locked before the layout is read, so its membership cannot
        /// change between being captured and being cleared.
        /// </summary>
        public async Task<CommandResult<DeleteLayoutResult>> Do(Guid layoutId, Guid HostProjectId)
        {
            using (var transaction = Repository.BeginTransaction("do-delete-layout"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, true);
                    var layout = LayoutInProject(layoutId, HostProjectId) ?? throw new TorridorValidationException("That layout is not in this project.");
                    // Null fields are stored as "" so the serialized state never holds null
                    // strings.
                    var kind = layout.Kind ?? "";
                    var name = layout.Name ?? "";
                    var spec = layout.Spec ?? "";

                    var members = Members(layoutId, HostProjectId);
                    var memberIds = members.Select(feature => feature.Id).ToList();

                    ClearMembersAndDelete(layout, members);
                    await Repository.SaveChangesAsync();

                    // State is serialized after the delete is saved but before commit; if anything
                    // throws, the catch rolls the transaction back and rethrows.
                    Serializer.SerializeObject(HostProjectId, ProjectIdKey);
                    Serializer.SerializeObject(layoutId, LayoutIdKey);
                    Serializer.SerializeObject(kind, LayoutKindKey);
                    Serializer.SerializeObject(name, LayoutNameKey);
                    Serializer.SerializeObject(spec, LayoutSpecKey);
                    Serializer.SerializeObject(memberIds, MemberIdsKey);
                    await transaction.CommitAsync();

                    await notifySynced(HostProjectId, members);

                    // The description names the layout when it has one: a layout named Roads gives
                    // Delete layout "Roads", and a blank name gives Delete layout.
                    return new CommandResult<DeleteLayoutResult>
                    {
                        Result = new DeleteLayoutResult { LayoutId = layoutId, MemberIds = memberIds },
                        CommandType = typeof(IDeleteLayoutCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = string.IsNullOrWhiteSpace(name) ? "Delete layout" : $"Delete layout \"{name}\"",
                        TargetProjectId = HostProjectId
                    };
                }
                catch { transaction.Rollback(); throw; }
            }
        }

        public async Task Undo()
        {
            var projectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);
            var kind = Serializer.DeSerializeObject<string>(LayoutKindKey) ?? "";
            // The name is read with TryDeSerializeObject, so serialized state that has no name key
            // still restores with an empty name.
            var name = Serializer.TryDeSerializeObject<string>(LayoutNameKey, out var storedName) ? storedName ?? "" : "";
            var spec = Serializer.DeSerializeObject<string>(LayoutSpecKey) ?? "";
            var memberIds = Serializer.DeSerializeObject<List<Guid>>(MemberIdsKey) ?? new List<Guid>();

            using (var transaction = Repository.BeginTransaction("undo-delete-layout"))
            {
                try
                {
                    await Repository.LockProjectFeatures(projectId, true);
                    // The layout is re-created with its recorded id, so ids in the stored member
                    // list and layout spec still point to it.
                    Repository.Add(new Layout
                    {
                        Id = layoutId,
                        HostProjectId = projectId,
                        Kind = kind,
                        Name = name,
                        Spec = spec
                    });
                    // The layout row is saved first, so the member features reassigned below point
                    // to a layout that already exists.
                    await Repository.SaveChangesAsync();

                    // Restore the member features' layout membership.
                    var existing = memberIds.Count == 0
                        ? new List<MapFeature>()
                        : Repository.Get<MapFeature>(FeatureEditService.FeatureDetailRelations.ToArray())
                        .Where(feature => feature.HostProjectId == projectId && memberIds.Contains(feature.Id))
                        .ToList();
                    foreach (var feature in existing)
                    {
                        feature.LayoutId = layoutId;
                    }
                    // A second save happens only if at least one member was found.
                    if (existing.Count > 0) await Repository.SaveChangesAsync();
                    await transaction.CommitAsync();

                    await notifySynced(projectId, existing);
                }
                catch { transaction.Rollback(); throw; }
            }
        }

        public async Task Redo()
        {
            var projectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);

            using (var transaction = Repository.BeginTransaction("redo-delete-layout"))
            {
                try
                {
                    await Repository.LockProjectFeatures(projectId, true);
                    var layout = LayoutInProject(layoutId, projectId);
                    // If the layout is already gone, Redo commits without making any changes.
                    if (layout == null) { await transaction.CommitAsync(); return; }

                    // Membership is read again from the database rather than from the stored ids,
                    // so every feature now in the layout is detached.
                    var members = Members(layoutId, projectId);
                    ClearMembersAndDelete(layout, members);
                    await Repository.SaveChangesAsync();
                    await transaction.CommitAsync();

                    await notifySynced(projectId, members);
                }
                catch { transaction.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Rewrites the stored state for a copy of the project. The layout id, the member ids and
        /// the layer ids inside the spec are swapped for their new ids, and ProjectId becomes the
        /// host project. Returns the rewritten serialization data.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var layoutId = Serializer.DeSerializeObject<Guid>(LayoutIdKey);
            var kind = Serializer.DeSerializeObject<string>(LayoutKindKey) ?? "";
            var name = Serializer.TryDeSerializeObject<string>(LayoutNameKey, out var storedName) ? storedName ?? "" : "";
            var spec = Serializer.DeSerializeObject<string>(LayoutSpecKey) ?? "";
            var memberIds = Serializer.DeSerializeObject<List<Guid>>(MemberIdsKey) ?? new List<Guid>();

            var layoutInfo = new LayoutDetails { Id = layoutId, Kind = kind, Name = name, Spec = spec };
            // VersionEntity can change the Id on the object it receives, so the new layout id is
            // read back from layoutInfo when it is serialized.
            versionDictionary.VersionEntity(layoutInfo);
            // The lookup passes null for any id the dictionary has no mapping for.
            spec = Torridor.Business.Helpers.LayoutSpecLayerIds.Remap(spec, id => versionDictionary.TryGetNewId(id, out var newId) ? newId : null);
            // The new member id list keeps the order of the recorded member ids.
            var versionedMemberIds = new List<Guid>(memberIds.Count);
            foreach (var memberId in memberIds)
            {
                var memberInfo = new FeatureInfo { Id = memberId };
                versionDictionary.VersionEntity(memberInfo);
                versionedMemberIds.Add(memberInfo.Id);
            }

            Serializer.SerializeObject(ProjectId, ProjectIdKey);
            Serializer.SerializeObject(layoutInfo.Id, LayoutIdKey);
            Serializer.SerializeObject(kind, LayoutKindKey);
            Serializer.SerializeObject(name, LayoutNameKey);
            Serializer.SerializeObject(spec, LayoutSpecKey);
            Serializer.SerializeObject(versionedMemberIds, MemberIdsKey);

            return Serializer.SerializationData;
        }

        private Layout LayoutInProject(Guid layoutId, Guid projectId) =>
            Repository.Get<Layout>().FirstOrDefault(layout => layout.Id == layoutId && layout.HostProjectId == projectId);

        /// <summary>
        /// Features are loaded with the feature-edit service's detail relations, which notifySynced
        /// then maps to FeatureDetails.
        /// </summary>
        private List<MapFeature> Members(Guid layoutId, Guid projectId) =>
            Repository.Get<MapFeature>(FeatureEditService.FeatureDetailRelations.ToArray())
                .Where(feature => feature.HostProjectId == projectId && feature.LayoutId == layoutId)
                .ToList();

        /// <summary>
        /// Only changes tracked entities; the caller saves the changes and commits the transaction.
        /// </summary>
        private void ClearMembersAndDelete(Layout layout, IReadOnlyList<MapFeature> members)
        {
            foreach (var feature in members)
            {
                feature.LayoutId = null;
            }
            Repository.Delete(layout);
        }
    }
}
