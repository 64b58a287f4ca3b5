/*
 * Saves edited features in one project as an undoable command. Save runs the write gate's
 * lock-read-merge inside a transaction, updates the merged features, and records the merged
 * graphs, the pre-edit originals and the project id before it commits. Undo writes the originals
 * back and Redo writes the merged graphs again, both through one shared helper that locks inside a
 * transaction. Feature-update and partner-sync notifications go out only after commit, and their
 * failures are logged instead of thrown. VersionProjectEntities versions both recorded graph sets
 * and serializes them again.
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
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.Commands.Feature
{
    public class UpdateFeaturesCommand : IDisposable, IUpdateFeaturesCommand
    {
        public const int MaxPartnerPush = 50;

        public IFeatureBusinessObject FeatureBo { get; private set; }

        public ICommandSerializer Serializer { get; private set; }

        public ITorridorRepository Repository { get; private set; }
        public INotificationService NotificationService { get; private set; }
        public IFeatureEditService FeatureEditService { get; private set; }
        public IMapper Mapper { get; private set; }
        public ILogger<UpdateFeaturesCommand> Logger { get; private set; }
        public IFeatureWriteGate WriteGate { get; private set; }

        public UpdateFeaturesCommand(IFeatureBusinessObject featureBo, ICommandSerializer Serializer,
            ITorridorRepository Repository, INotificationService NotificationService,
            IFeatureEditService FeatureEditService, IMapper Mapper, ILogger<UpdateFeaturesCommand> Logger,
            IFeatureWriteGate WriteGate)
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
        /// Only clears the references and disposes none of the held services. Calls made after this
        /// would hit null members.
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
        /// Runs after commit, so it swallows any exception to keep a failed notification from
        /// turning a committed update into a reported failure. If Logger is null, the failure is
        /// dropped without a log entry.
        /// </summary>
        private async Task notifyAfterCommit(Guid HostProjectId, FeatureUpdateResult result)
        {
            try
            {
                await NotificationService.NotifyFeaturesUpdated(HostProjectId, result.Features);
                await PartnerSyncPush.NotifyPartnersSynced(NotificationService, Repository, FeatureEditService, Mapper, Logger,
                    "UpdateFeaturesCommand", HostProjectId, result.TouchedPartnerIds);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "UpdateFeaturesCommand: post-commit notification failed for project {ProjectId}", HostProjectId);
            }
        }

        /// <summary>
        /// OriginalFeaturesKey holds the pre-edit graphs that Undo restores. TemplateFeaturesKey
        /// holds the merged graphs that Redo applies again.
        /// </summary>
        static string ProjectIdKey = "host-project";
        static string TemplateFeaturesKey = "template-features";
        static string OriginalFeaturesKey = "original-features";

        /// <summary>
        /// One feature named "Roads" gives "Update to Roads", and one with an empty name gives
        /// "Update to Feature". When Save merged nothing, the update list is empty and the result
        /// is "Update to 0 Features".
        /// </summary>
        static string getCommandResultDescription(IEnumerable<FeatureDetails> ResultFeatures)
        {
            if (ResultFeatures.Count() == 1)
            {
                var feature = ResultFeatures.First();

                if (string.IsNullOrEmpty(feature.Name))
                    return "Update to Feature";
                else
                    return "Update to " + feature.Name;
            }
            else
            {
                return $"Update to {ResultFeatures.Count()} Features";
            }
        }

        /// <summary>
        /// Writes both graph sets, the project id and the schema version. Save calls it for the
        /// first write, and VersionProjectEntities calls it again to overwrite the same keys.
        /// </summary>
        private void serializeRestorationDto(IEnumerable<FeatureDetails> TemplateFeatures, IEnumerable<FeatureDetails> OriginalGraphs, Guid HostProjectId)
        {
            this.Serializer.SerializeObject(OriginalGraphs.ToList(), OriginalFeaturesKey);
            this.Serializer.SerializeObject(TemplateFeatures.ToList(), TemplateFeaturesKey);
            this.Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            CommandPayloadSchema.WriteSchemaVersion(this.Serializer);
        }

        /// <summary>
        /// Request may be null, in which case null edits and null resolutions are passed to the
        /// gate. No separate LockProjectFeatures call is made here: the gate call is the first step
        /// inside the transaction.
        /// </summary>
        public async Task<CommandResult<IEnumerable<FeatureDetails>>> Save(FeatureSaveRequest? Request, Guid HostProjectId)
        {
            using (var transaction = Repository.BeginTransaction("do-save-features"))
            {
                try
                {
                    var gate = await WriteGate.LockReadMerge(HostProjectId, Request?.Edits, MergeScope.Full, Request?.Resolutions);

                    FeatureUpdateResult updateResult;
                    // With nothing merged, the business-object update is skipped and an empty
                    // result is used. The command still commits and records empty lists, which
                    // makes later Undo and Redo return early in updateInTransaction.
                    if (gate.Merged.Count == 0)
                    {
                        updateResult = new FeatureUpdateResult(new List<FeatureDetails>(), new HashSet<Guid>());
                    }
                    else
                    {
                        updateResult = await FeatureBo.Update(HostProjectId, gate.Merged, false, false);
                    }

                    IEnumerable<FeatureDetails> updates = updateResult.Features;
                    // Called after the update but still inside the transaction. The originals are
                    // the graphs the gate returned alongside the merge.
                    serializeRestorationDto(gate.Merged, gate.Originals, HostProjectId);

                    var cmdResult = new CommandResult<IEnumerable<FeatureDetails>>()
                    {
                        Result = updates,
                        CommandType = typeof(IUpdateFeaturesCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = getCommandResultDescription(updates),
                        TargetProjectId = HostProjectId
                    };

                    // Commit comes before notification. Because notifyAfterCommit never throws,
                    // the catch below handles only failures up to and including the commit.
                    await transaction.CommitAsync();
                    await notifyAfterCommit(HostProjectId, updateResult);
                    return cmdResult;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public async Task Undo()
        {
            var OriginalGraphs = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

            // Writes the recorded originals back with storedState set to true. Redo passes false
            // for the same argument.
            await updateInTransaction("undo-update-features", HostProjectId, OriginalGraphs, storedState: true);
        }

        public async Task Redo()
        {
            var TemplateFeatures = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

            await updateInTransaction("redo-update-features", HostProjectId, TemplateFeatures, storedState: false);
        }

        private async Task updateInTransaction(string name, Guid HostProjectId, IEnumerable<FeatureDetails>? templates, bool storedState)
        {
            // A null or empty list opens no transaction and sends no notification.
            if (templates == null || !templates.Any())
                return;

            FeatureUpdateResult updateResult;
            using (var transaction = Repository.BeginTransaction(name))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId);
                    updateResult = await FeatureBo.Update(HostProjectId, templates, true, storedState);
                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // Notification happens after the using block, so it follows the commit and never runs
            // for a rolled-back update.
            await notifyAfterCommit(HostProjectId, updateResult);
        }

        /// <summary>
        /// Versions every recorded graph, templates and originals alike, through the dictionary. It
        /// then writes both lists back under the given ProjectId and returns the new payload text.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var TemplateFeatureGraphs = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
            var OriginalGraphs = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey);

            TemplateFeatureGraphs.Concat(OriginalGraphs).ForEach(template => template.VersionFeatureDetails(versionDictionary));
            serializeRestorationDto(TemplateFeatureGraphs, OriginalGraphs, ProjectId);

            return Serializer.SerializationData;
        }
    }
}
