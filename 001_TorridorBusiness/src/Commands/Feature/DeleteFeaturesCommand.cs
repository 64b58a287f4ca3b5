/*
 * Deletes a set of features from one project as an undoable command. Do takes the project's
 * feature lock inside a transaction, loads the full feature graphs, records them with their ids
 * and the project id in the serializer, and then deletes. Undo adds the recorded graphs back, and
 * Redo deletes the recorded ids again, each in its own locked transaction. After each commit, the
 * partners that the business object reports as touched are notified outside the transaction.
 * VersionProjectEntities passes the recorded graphs through a version dictionary and writes the
 * payload again.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Torridor.Business.Commands;
using Torridor.Business.Services;
using Torridor.Business.DTO;
using Torridor.Business.BO;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services.NotificationHub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace Torridor.Business.Commands.Feature
{
    public class DeleteFeaturesCommand : IDisposable, IDeleteFeaturesCommand
    {
        /// <summary>
        /// Payload keys. serializeRestorationDto writes under these keys, and Undo, Redo and
        /// VersionProjectEntities read under them, so the write and read sides must use the same
        /// strings.
        /// </summary>
        static string ProjectIdKey = "host-project";
        static string TemplateFeaturesKey = "template-features";
        static string ResultFeatureIdKeys = "result-feature-ids";
        public IFeatureEditService FeatureService { get; set; }

        public IFeatureBusinessObject FeatureBo { get; private set; }

        public ICommandSerializer Serializer { get; private set; }

        public ITorridorRepository Repository { get; private set; }
        public INotificationService NotificationService { get; private set; }
        public IFeatureEditService FeatureEditService { get; private set; }
        public IMapper Mapper { get; private set; }
        public ILogger<DeleteFeaturesCommand> Logger { get; private set; }

        public DeleteFeaturesCommand(IFeatureBusinessObject featureBo, ICommandSerializer Serializer, ITorridorRepository Repository,
            INotificationService NotificationService, IFeatureEditService FeatureEditService, IMapper Mapper, ILogger<DeleteFeaturesCommand> Logger)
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
        /// Only clears the references and disposes none of the held services. Any later call to Do,
        /// Undo or Redo would dereference null members.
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
        /// Shared post-commit step. It passes this command's name, the project and the touched
        /// partner ids to the partner sync push.
        /// </summary>
        private Task pushPartners(Guid HostProjectId, IReadOnlySet<Guid> partnerIds) =>
            PartnerSyncPush.NotifyPartnersSynced(NotificationService, Repository, FeatureEditService, Mapper, Logger,
                "DeleteFeaturesCommand", HostProjectId, partnerIds);

        /// <summary>
        /// A single feature named "Roads" gives "Delete Roads". A single feature with a null or
        /// empty name gives "Delete Feature". Three features give "Delete 3 Features", and an empty
        /// set gives "Delete 0 Features".
        /// </summary>
        static string getCommandResultDescription(IEnumerable<FeatureDetails> ResultFeatures)
        {
            if (ResultFeatures.Count() == 1)
            {
                var feature = ResultFeatures.First();

                if (string.IsNullOrEmpty(feature.Name))
                    return "Delete Feature";
                else
                    return "Delete " + feature.Name;
            }
            else
            {
                return $"Delete {ResultFeatures.Count()} Features";
            }
        }

        /// <summary>
        /// Records the full graphs for Undo to re-add and their ids for Redo to delete, plus the
        /// project id and the schema version. VersionProjectEntities calls it again to overwrite
        /// the same keys.
        /// </summary>
        private void serializeRestorationDto(IEnumerable<FeatureDetails> Features, Guid HostProjectId)
        {
            this.Serializer.SerializeObject(Features.ToList(), TemplateFeaturesKey);
            this.Serializer.SerializeObject(Features.Select(f => f.Id).ToList(), ResultFeatureIdKeys);
            this.Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            CommandPayloadSchema.WriteSchemaVersion(this.Serializer);
        }

        public async Task Undo()
        {
            //create the templates from the data transfer object
            var TemplateFeatures = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
            // The graphs are read before the transaction opens, so an unreadable payload fails
            // without touching the repository.
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

            FeatureUpdateResult addResult;
            using (var transaction = Repository.BeginTransaction("undo-delete-features"))
            {
                try
                {
                    // The feature lock is taken inside the transaction before writing, the same
                    // way Do and Redo take it.
                    await Repository.LockProjectFeatures(HostProjectId);
                    // The add result is kept only for its TouchedPartnerIds, which are pushed once
                    // the commit has finished.
                    addResult = await FeatureBo.Add(HostProjectId, TemplateFeatures, true, true);
                    await transaction.CommitAsync();
                }
                catch
                {
                    // Rollback and rethrow mean the partner push below never runs for a failed
                    // undo.
                    transaction.Rollback();
                    throw;
                }
            }

            // Sits outside the using block, so partners are told only after the transaction has
            // committed and been disposed.
            await pushPartners(HostProjectId, addResult.TouchedPartnerIds);
        }

        public async Task Redo()
        {
            // Redo needs only the recorded ids, not the graphs, because it repeats the delete.
            var TemplateFeatureIds = Serializer.DeSerializeObject<List<Guid>>(ResultFeatureIdKeys);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

            IReadOnlySet<Guid> touchedPartners;
            using (var transaction = Repository.BeginTransaction("redo-delete-features"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId);
                    touchedPartners = await FeatureBo.Delete(HostProjectId, TemplateFeatureIds, true);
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

        /// <summary>
        /// The returned ids come from the graphs that Get loaded, not from FeatureIds directly. The
        /// Delete call still receives the caller's FeatureIds.
        /// </summary>
        public async Task<CommandResult<IEnumerable<Guid>>> Do(IEnumerable<Guid> FeatureIds, Guid HostProjectId)
        {
            List<FeatureDetails> featureGraphs;
            IReadOnlySet<Guid> touchedPartners;
            using (var transaction = Repository.BeginTransaction("do-delete-features"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId);
                    featureGraphs = (await FeatureBo.Get(HostProjectId, FeatureIds)).ToList();
                    // Must run before Delete, while the graphs still describe the features being
                    // removed, so that Undo can rebuild them.
                    serializeRestorationDto(featureGraphs, HostProjectId);
                    touchedPartners = await FeatureBo.Delete(HostProjectId, FeatureIds, true);
                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // Built after commit. serializationData carries the payload written by
            // serializeRestorationDto for later Undo and Redo.
            var cmdResult = new CommandResult<IEnumerable<Guid>>()
            {
                Result = featureGraphs.Select(f => f.Id),
                CommandType = typeof(IDeleteFeaturesCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = getCommandResultDescription(featureGraphs),
                TargetProjectId = HostProjectId
            };

            // The deletion is already committed here, so an exception from the push reaches the
            // caller even though the delete stands.
            await pushPartners(HostProjectId, touchedPartners);
            return cmdResult;
        }

        /// <summary>
        /// Reads the recorded graphs and applies the version dictionary to each one. It then
        /// serializes them again under the given ProjectId, which rebuilds the id list from the
        /// versioned graphs, and returns the new payload text.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var TemplateFeatureGraphs = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
            TemplateFeatureGraphs.ForEach(template => template.VersionFeatureDetails(versionDictionary));
            serializeRestorationDto(TemplateFeatureGraphs, ProjectId);

            return this.Serializer.SerializationData;
        }
    }
}
