/*
 * Updates one layer's details as an undoable command, storing both the layer as it was and the
 * requested version. Do reads the current details, finds the layer's project, saves both versions
 * in Serializer and then applies the update. Undo reapplies the saved original and Redo the saved
 * template, each through LayerBo.Update. VersionProjectEntities versions both stored layers and
 * re-serializes them.
 */
using Torridor.Business.BO;
using static Torridor.Business.DTO.Projects.ProjectDetailsDto;
using Torridor.Business.Services;
using System.Threading.Tasks;
using Torridor.Business.DomainEntities.Projects;
using System;
using System.Linq;

namespace Torridor.Business.Commands.Layer
{
    public class UpdateLayerCommand:IDisposable, IUpdateLayerCommand
    {
        private static string TemplateLayerKey = "template-layer";
        private static string OriginalLayerKey = "original-layer";
        public ITorridorRepository Repository { get; set; }

        public ILayerBo LayerBo { get; private set; }
        public ICommandSerializer Serializer { get; private set; }
        public UpdateLayerCommand(ILayerBo LayerBo, ICommandSerializer Serializer, ITorridorRepository Repository)
        {
            this.LayerBo = LayerBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
        }

        public void Dispose()
        {
            LayerBo = null;
            Serializer = null;
            Repository = null;
        }

        /// <summary>
        /// Uses the name returned by Update: "Roads" gives "Update to Layer Roads", while a null or
        /// empty name gives "Update to Layer".
        /// </summary>
        private static string getCommandResultDescription(LayerInfo ResultLayer)
        {
            if (string.IsNullOrEmpty(ResultLayer.Name))
            {
                return "Update to Layer";
            }
            return $"Update to Layer {ResultLayer.Name}";
        }

        private void serializeDto(LayerInfo OriginallayerGraph, LayerInfo TemplatelayerGraph)
        {
            Serializer.SerializeObject(OriginallayerGraph, OriginalLayerKey);
            Serializer.SerializeObject(TemplatelayerGraph, TemplateLayerKey);
            CommandPayloadSchema.WriteSchemaVersion(Serializer);
        }
        public async Task<CommandResult<LayerInfo>> Do(LayerInfo TemplateLayer)
        {
            // The original is read before Update runs, so Undo can restore the earlier state.
            var OriginalLayer = await LayerBo.GetLayerDetails(TemplateLayer.Id);
            // First throws InvalidOperationException when no MapLayer has this id, so an unknown
            // layer fails before anything is stored or updated.
            var projectId = Repository.Get<MapLayer>().Where(m => m.Id == TemplateLayer.Id).Select(m => m.HostProjectId).First();
            serializeDto(OriginalLayer, TemplateLayer);
            var ResultLayer = await LayerBo.Update(TemplateLayer);

            var cmdResult = new CommandResult<LayerInfo>
            {
                Result = ResultLayer,
                CommandType = typeof(IUpdateLayerCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = getCommandResultDescription(ResultLayer),
                TargetProjectId = projectId
            };
            return cmdResult;
        }

        public async Task Undo()
        {
            var RestoreLayer = CommandPayloadSchema.ReadLayer(Serializer, OriginalLayerKey);
            await LayerBo.Update(RestoreLayer);
        }

        public async Task Redo()
        {
            var ResultLayer = CommandPayloadSchema.ReadLayer(Serializer, TemplateLayerKey);
            await LayerBo.Update(ResultLayer);
        }
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var OriginalLayer = CommandPayloadSchema.ReadLayer(Serializer, OriginalLayerKey);
            var TemplateLayer = CommandPayloadSchema.ReadLayer(Serializer, TemplateLayerKey);

            // Both stored layers are versioned through the same versionDictionary, so Undo and
            // Redo target the same versioned layer.
            versionDictionary.VersionEntity(OriginalLayer);
            versionDictionary.VersionEntity(TemplateLayer);
            serializeDto(OriginalLayer, TemplateLayer);

            return Serializer.SerializationData;
        }
    }
}
