/*
 * Adds a batch of features to a project as an undoable command, then reverses or replays it from a
 * serialized payload. Do, Undo and Redo each open a named repository transaction and lock the
 * project's features. Each then changes the features through FeatureBo and either commits, or
 * rolls back and rethrows. Do stores the created features, their ids and the project id in
 * Serializer, and Undo and Redo read only from that payload. After each commit, partner features
 * changed as a side effect are pushed to clients through PartnerSyncPush.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO.Features;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.Commands.Feature
{
    public class AddFeaturesCommand : IDisposable, IAddFeaturesCommand
    {
        /// <summary>
        /// Payload entry names: payloads already stored were written under these keys, so renaming
        /// one stops Undo, Redo and versioning from finding that entry.
        /// </summary>
        private static string ProjectIdKey = "host-project";
        private static string TemplateFeaturesKey = "template-features";
        private static string ResultFeatureIdKeys = "result-feature-ids";

        public IFeatureBusinessObject FeatureBo { get; private set; }
        public ICommandSerializer Serializer { get; private set; }
        public ITorridorRepository Repository { get; private set; }
        public INotificationService NotificationService { get; private set; }
        public IFeatureEditService FeatureEditService { get; private set; }
        public IMapper Mapper { get; private set; }
        public ILogger<AddFeaturesCommand> Logger { get; private set; }

        public AddFeaturesCommand(IFeatureBusinessObject featureBo, ICommandSerializer Serializer,
            ITorridorRepository Repository, INotificationService NotificationService,
            IFeatureEditService FeatureEditService, IMapper Mapper, ILogger<AddFeaturesCommand> Logger)
        {
            this.FeatureBo = featureBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
            this.NotificationService = NotificationService;
            this.FeatureEditService = FeatureEditService;
            this.Mapper = Mapper;
            this.Logger = Logger;
        }

        /// <summary>
        /// Drops every dependency reference, so later calls that use these members, such as Do or
        /// Undo, fail with a NullReferenceException.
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
        }

        /// <summary>
        /// Passes the shared dependencies and this class's name as the log source. The push catches
        /// its own exceptions, so a failed notification does not fail a command that has already
        /// committed.
        /// </summary>
        private Task pushPartners(Guid HostProjectId, IReadOnlySet<Guid> partnerIds) =>
            PartnerSyncPush.NotifyPartnersSynced(NotificationService, Repository, FeatureEditService, Mapper,
                Logger, nameof(AddFeaturesCommand), HostProjectId, partnerIds);

        /// <summary>
        /// Builds the undo-history label. One feature named "Gate" gives "Add Gate", and one
        /// unnamed feature gives "Add Feature". Three features give "Add 3 Features", and an empty
        /// result gives "Add 0 Features".
        /// </summary>
        private static string getCommandResultDescription(IEnumerable<FeatureDetails> ResultFeatures)
        {
            if (ResultFeatures.Count() == 1)
            {
                var Feature = ResultFeatures.First();
                if (string.IsNullOrEmpty(Feature.Name))
                {
                    return "Add Feature";
                }
                return $"Add {Feature.Name}";
            }
            return $"Add {ResultFeatures.Count()} Features";
        }

        /// <summary>
        /// Stores the features FeatureBo created rather than the caller's templates, so Redo works
        /// from the stored result. The id list is what Undo deletes by, and the schema version is
        /// written alongside for the CommandPayloadSchema readers.
        /// </summary>
        private void serializeRestorationDto(IEnumerable<FeatureDetails> Features, Guid HostProjectId)
        {
            Serializer.SerializeObject(Features.ToList(), TemplateFeaturesKey);
            Serializer.SerializeObject(Features.Select(f => f.Id).ToList(), ResultFeatureIdKeys);

            Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            CommandPayloadSchema.WriteSchemaVersion(Serializer);
        }

        /// <param name="TemplateFeatures"> a set of features to add. </param>
        public async Task<CommandResult<IEnumerable<FeatureDetails>>> Do(IEnumerable<FeatureDetails> TemplateFeatures, Guid HostProjectId)
        {
            FeatureUpdateResult addResult;
            CommandResult<IEnumerable<FeatureDetails>> cmdResult;
            // The lock, the add and the payload capture share one transaction. On any failure it
            // is rolled back and the exception rethrown, so no result is returned and no partner
            // push happens.
            using (var transaction = Repository.BeginTransaction("do-add-features"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);

                    // restoring is false on the first add and true on Redo, so FeatureBo.Add can
                    // treat re-creating stored features differently from adding new ones.
                    addResult = await FeatureBo.Add(HostProjectId, TemplateFeatures, restoring: false, notify: true);
                    var ResultFeatures = addResult.Features;
                    // Must run before the result is built, because serializationData reads
                    // Serializer.SerializationData at that point.
                    serializeRestorationDto(ResultFeatures, HostProjectId);

                    cmdResult = new CommandResult<IEnumerable<FeatureDetails>>()
                    {
                        Result = ResultFeatures,
                        CommandType = typeof(IAddFeaturesCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = getCommandResultDescription(ResultFeatures),
                        TargetProjectId = HostProjectId
                    };

                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            // Runs only after the using block has committed and disposed the transaction, so
            // clients are never told about partners from a rolled-back add.
            await pushPartners(HostProjectId, addResult.TouchedPartnerIds);
            return cmdResult;
        }

        public async Task Undo()
        {
            var ResultFeatureIds = Serializer.DeSerializeObject<List<Guid>>(ResultFeatureIdKeys);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            IReadOnlySet<Guid> touchedPartners;
            using (var transaction = Repository.BeginTransaction("undo-add-features"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);
                    // Delete returns the partner ids it touched; these are pushed after the
                    // commit, the same way as for adds.
                    touchedPartners = await FeatureBo.Delete(HostProjectId, ResultFeatureIds, true);
                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            await pushPartners(HostProjectId, touchedPartners);
        }

        public async Task Redo()
        {
            var TemplateFeatures = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            Torridor.Business.DTO.Features.FeatureUpdateResult addResult;
            using (var transaction = Repository.BeginTransaction("redo-add-features"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);

                    // Redo re-adds the stored result features, not the original templates.
                    addResult = await FeatureBo.Add(HostProjectId, TemplateFeatures, restoring: true, notify: true);

                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            await pushPartners(HostProjectId, addResult.TouchedPartnerIds);
        }

        /// <summary>
        /// Versions each stored feature through versionDictionary, then re-serializes all entries
        /// under ProjectId and returns the new payload text. The id list Undo deletes by is rebuilt
        /// from the versioned features, so it stays in step with them.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var TemplateFeatures = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);

            TemplateFeatures.ForEach(template => template.VersionFeatureDetails(versionDictionary));

            serializeRestorationDto(TemplateFeatures, ProjectId);

            return Serializer.SerializationData;
        }
    }
}
