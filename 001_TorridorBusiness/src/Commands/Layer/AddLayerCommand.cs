/*
 * Adds a layer to a project as an undoable command. Do, Undo and Redo each open a named repository
 * transaction, lock the project's features, call the layer business object and then commit; on any
 * exception they roll back and rethrow. Do stores the created layer, its features and the project
 * id in the serializer's payload under fixed keys. Undo and Redo read that payload back, so they
 * rely on the serializer already holding what Do or VersionProjectEntities wrote.
 */
using Torridor.Business.BO;
using System.Collections.Generic;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services;
using static Torridor.Business.DTO.Projects.ProjectDetailsDto;

namespace Torridor.Business.Commands.Layer;

public class AddLayerCommand(ILayerBo LayerBo, ICommandSerializer Serializer, ITorridorRepository Repository) : IAddLayerCommand
{
    public ITorridorRepository Repository { get; set; } = Repository;
    public ILayerBo LayerBo { get; private set; } = LayerBo;
    public ICommandSerializer Serializer { get; private set; } = Serializer;

    /// <summary>
    /// Clears all three dependencies, so any later call to Do, Undo, Redo or VersionProjectEntities
    /// dereferences null.
    /// </summary>
    public void Dispose()
    {
        LayerBo = null;
        Serializer = null;
        Repository = null;
    }

    /// <summary>
    /// Payload keys. Writing and reading must use the same string, or a stored payload is no longer
    /// found under its key.
    /// </summary>
    static string ResultLayerKey = "result-layer";
    static string ResultFeatureIdKeys = "result-feature-ids";
    static string ResultFeaturesKey = "result-features";
    static string ProjectIdKey = "host-project";

    /// <summary>
    /// Writes the restoration payload and tags it with the schema version through
    /// <see cref="CommandPayloadSchema"/>.
    /// </summary>
    void serializeDto(LayerInfo resultLayer, List<FeatureDetails> resultFeatures, Guid hostProjectId)
    {
        Serializer.SerializeObject(resultFeatures, ResultFeaturesKey);
        // The feature ids are stored as their own list. Because of the null-conditional, a null
        // feature list stores null instead of throwing.
        Serializer.SerializeObject(resultFeatures?.Select(f => f.Id).ToList(), ResultFeatureIdKeys);
        Serializer.SerializeObject(resultLayer, ResultLayerKey);
        Serializer.SerializeObject(hostProjectId, ProjectIdKey);
        CommandPayloadSchema.WriteSchemaVersion(Serializer);
    }

    public async Task<CommandResult<NewLayerDto>> Do(NewLayerDto Layer, Guid HostProjectId)
    {
        using var transaction = Repository.BeginTransaction("do-add-layer");

        try
        {
            // The lock is taken inside the transaction and before the add, so the feature write
            // runs under the project's writer lock.
            await Repository.LockProjectFeatures(HostProjectId, true);

            var layerData = await LayerBo.Add(Layer, HostProjectId, false);

            LayerInfo resultLayer = layerData.Layer;
            List<FeatureDetails> resultFeatures = layerData.Features;

            // The payload is written before the commit, and SerializationData is read into the
            // result right after. The returned result therefore carries the entries just written,
            // with the schema version.
            serializeDto(resultLayer, resultFeatures, HostProjectId);

            var cmdResult = new CommandResult<NewLayerDto>
            {
                Result = new NewLayerDto
                {
                    Layer = resultLayer,
                    Features = resultFeatures
                },
                CommandType = typeof(IAddLayerCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = "Add Layer: '" + resultLayer.Name + "'",
                TargetProjectId = HostProjectId
            };

            await transaction.CommitAsync();

            return cmdResult;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public async Task Undo()
    {
        // Undo reads only the layer and the project id. The stored features are not consulted, and
        // only ResultLayer.Id reaches RemoveLayer.
        LayerInfo ResultLayer = Serializer.DeSerializeObject<LayerInfo>(ResultLayerKey);
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

        using var transaction = Repository.BeginTransaction("undo-add-layer");

        try
        {
            await Repository.LockProjectFeatures(HostProjectId, true);
            await LayerBo.RemoveLayer(HostProjectId, ResultLayer.Id);

            await transaction.CommitAsync();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public async Task Redo()
    {
        // Redo rebuilds a NewLayerDto from the stored layer and features, keeping their stored
        // ids. It passes true as the third Add argument, where Do passed false.
        List<FeatureDetails> ResultFeatures = CommandPayloadSchema.ReadFeatures(Serializer, ResultFeaturesKey);
        LayerInfo ResultLayer = CommandPayloadSchema.ReadLayer(Serializer, ResultLayerKey);
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

        using var transaction = Repository.BeginTransaction("redo-add-layer");

        try
        {
            await Repository.LockProjectFeatures(HostProjectId, true);

            NewLayerDto Layer = new NewLayerDto
            {
                Layer = ResultLayer,
                Features = ResultFeatures
            };

            await LayerBo.Add(Layer, HostProjectId, true);

            await transaction.CommitAsync();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Maps the stored layer and each feature through versionDictionary, then rewrites the whole
    /// payload against ProjectId. This replaces the stored project id, writes the schema version
    /// again and returns the new payload text. A null feature list is skipped by the
    /// null-conditional.
    /// </summary>
    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        List<FeatureDetails> ResultFeatures = CommandPayloadSchema.ReadFeatures(Serializer, ResultFeaturesKey);
        LayerInfo ResultLayer = CommandPayloadSchema.ReadLayer(Serializer, ResultLayerKey);

        versionDictionary.VersionEntity(ResultLayer);
        ResultFeatures?.ForEach(template => template.VersionFeatureDetails(versionDictionary));

        serializeDto(ResultLayer, ResultFeatures, ProjectId);
        return Serializer.SerializationData;
    }
}
