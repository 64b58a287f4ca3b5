/*
 * Removes a layer and its features from a project as an undoable command. Do first checks that the
 * layer belongs to the project. Then, in one locked transaction, it snapshots the layer details
 * and every feature on the layer, stores the snapshot in Serializer and removes the layer. Undo
 * recreates the layer with its features from that snapshot through LayerBo.Add, and Redo removes
 * it again by the stored layer id. VersionProjectEntities rewrites the snapshot for a versioned
 * project.
 */
using Torridor.Business.BO;
using Torridor.Business.DTO.Features;
using static Torridor.Business.DTO.Projects.ProjectDetailsDto;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Common.Extensions;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.Projects;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Torridor.Business.Commands.Layer
{
    public class RemoveLayerCommand:IRemoveLayerCommand
    {
        /// <summary>
        /// Payload entry names shared by serializeDto, Undo, Redo and VersionProjectEntities;
        /// stored payloads are read back under these exact keys.
        /// </summary>
        private static string ProjectIdKey = "host-project";
        private static string LayerGraphKey = "layer-graph";
        private static string FeatureGraphsKey = "feature-graphs";
        private static string FeatureIdsKey = "feature-id";

        public ITorridorRepository Repository { get; set; }

        public ILayerBo LayerBo { get; private set; }
        public IFeatureBusinessObject FeatureBo { get; private set; }
        public ICommandSerializer Serializer { get; private set; }

        public RemoveLayerCommand(ILayerBo LayerBo, IFeatureBusinessObject FeatureBo, ICommandSerializer Serializer, ITorridorRepository Repository)
        {
            this.LayerBo = LayerBo;
            this.FeatureBo = FeatureBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
        }

        public void Dispose()
        {
            LayerBo = null;
            FeatureBo = null;
            Serializer = null;
            Repository = null;
        }
        private void serializeDto(LayerInfo layerGraph, List<FeatureDetails> featureGraphs, Guid hostProjectId)
        {
            Serializer.SerializeObject(layerGraph, LayerGraphKey);
            Serializer.SerializeObject(featureGraphs, FeatureGraphsKey);
            Serializer.SerializeObject(featureGraphs.Select(f => f.Id).ToList(), FeatureIdsKey);
            Serializer.SerializeObject(hostProjectId, ProjectIdKey);
            CommandPayloadSchema.WriteSchemaVersion(Serializer);
        }
        public async Task<CommandResult<Guid>> Do(Guid LayerId, Guid HostProjectId)
        {
            // Rejects an empty project id, or a layer id that is unknown or belongs to another
            // project, before any transaction is opened. For example, a real layer id paired with
            // a different project's id fails here.
            if (HostProjectId.IsEmpty() || !Repository.Get<MapLayer>().Any(l => l.Id == LayerId && l.HostProjectId == HostProjectId))
            {
                throw new TorridorValidationException("This layer cannot be used.");
            }

            using (var transaction = Repository.BeginTransaction("do-remove-layer"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);
                    
                    // Filters to this one layer within the project and asks for
                    // FeatureInclude.All, so the snapshot holds full feature details for Undo to
                    // rebuild from.
                    var searchParams = new FeatureSearchParameters()
                    {
                        LayerFilter = new List<Guid>() { LayerId },
                        ProjectId = HostProjectId,
                        Including = FeatureInclude.All
                    };

                    var LayerGraph = await LayerBo.GetLayerDetails(LayerId);
                    var FeatureGraphs = FeatureBo.SearchFeatures(searchParams, null, null).Items;

                    // The snapshot is stored before RemoveLayer, so it records the layer and its
                    // features as they were before removal.
                    serializeDto(LayerGraph, FeatureGraphs, HostProjectId);
                    await LayerBo.RemoveLayer(HostProjectId, LayerId);

                    var cmdResult = new CommandResult<Guid>
                    {
                        Result = LayerId,
                        CommandType = typeof(IRemoveLayerCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = $"Remove Layer: '{LayerGraph.Name}'",
                        TargetProjectId = HostProjectId
                    };

                    await transaction.CommitAsync();
                    // The commit comes before the return, and leaving the using block disposes the
                    // transaction on success or failure.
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
            var RestoreFeatures = CommandPayloadSchema.ReadFeatures(Serializer, FeatureGraphsKey);
            var RestoreLayer = CommandPayloadSchema.ReadLayer(Serializer, LayerGraphKey);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            using (var transaction = Repository.BeginTransaction("undo-remove-layer"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);
                    // Undo rebuilds the layer together with its stored features in one LayerBo.Add
                    // call. This runs inside the same kind of locked transaction that Do uses.
                    var NewData = new NewLayerDto
                    {
                        Features = RestoreFeatures,
                        Layer = RestoreLayer
                    };
                    await LayerBo.Add(NewData, HostProjectId, true);
                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public async Task Redo()
        {
            // Redo needs only the stored layer's Id, so it reads the layer entry directly through
            // Serializer.
            var ResultLayer = Serializer.DeSerializeObject<LayerInfo>(LayerGraphKey);
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            using (var transaction = Repository.BeginTransaction("redo-remove-layer"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, interactive: true);
                    await LayerBo.RemoveLayer(HostProjectId, ResultLayer.Id);
                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }
        /// <summary>
        /// Versions the stored layer and each stored feature, then re-serializes everything under
        /// ProjectId. The feature-id entry is rebuilt from the versioned features, so it matches
        /// them.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var featureGraphs = CommandPayloadSchema.ReadFeatures(Serializer, FeatureGraphsKey);
            var layerGraph = CommandPayloadSchema.ReadLayer(Serializer, LayerGraphKey);
            versionDictionary.VersionEntity(layerGraph);
            featureGraphs.ForEach(template => template.VersionFeatureDetails(versionDictionary));
            serializeDto(layerGraph, featureGraphs, ProjectId);
            return Serializer.SerializationData;
        }
    }
}
