/*
 * Reorders a project's layers as an undoable command, saving both the current order and the
 * requested order as lists of layer ids. Do captures the current order, stores both lists with the
 * project id, then applies the requested order through LayerBo.ApplyLayerSort. Undo reapplies the
 * saved original list and Redo the saved requested list. These calls run without opening a
 * repository transaction or taking the project feature lock.
 */
using Microsoft.EntityFrameworkCore;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.Commands.Layer
{
    public class SortLayersCommand : IDisposable, ISortLayersCommand
    {
        private static string TemplateOrderKey = "template-order";
        private static string OriginalOrderKey = "original-order";
        private static string ProjectIdKey = "host-project";
        public ITorridorRepository Repository { get; set; }

        public ILayerBo LayerBo { get; private set; }
        public ICommandSerializer Serializer { get; private set; }
        public SortLayersCommand(ILayerBo LayerBo, ICommandSerializer Serializer, ITorridorRepository Repository)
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

        private static string getCommandResultDescription()
        {
            return "Layer Sort";
        }

        private void serializeDto(List<Guid> OriginalOrder, List<Guid> TemplateOrder, Guid ProjectId)
        {
            Serializer.SerializeObject(OriginalOrder, OriginalOrderKey);
            Serializer.SerializeObject(TemplateOrder, TemplateOrderKey);
            Serializer.SerializeObject(ProjectId, ProjectIdKey);
        }
        public async Task<CommandResult<List<Guid>>> Do(Guid HostProjectId, List<Guid> TemplateOrder)
        {
            //get initial sort
            var OriginalOrderNames = Repository.Get<MapLayer>().Where(l => l.HostProjectId == HostProjectId).OrderBy(l => l.DisplayOrder).Select(l => l.Name).ToList();
            // Captures ids with the highest DisplayOrder first. Layers A(1), B(2) and C(3) give
            // [C, B, A], and Undo passes exactly this list back to ApplyLayerSort.
            var OriginalOrder = Repository.Get<MapLayer>().Where(l => l.HostProjectId == HostProjectId).OrderByDescending(l => l.DisplayOrder).Select(l=>l.Id).ToList();

            // Saved before ApplyLayerSort runs, so the stored original reflects the order as it
            // was before this change.
            serializeDto(OriginalOrder, TemplateOrder, HostProjectId);

            await LayerBo.ApplyLayerSort(HostProjectId, TemplateOrder);

            return new CommandResult<List<Guid>>
            {
                Result = TemplateOrder,
                CommandType = typeof(ISortLayersCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = getCommandResultDescription(),
                TargetProjectId = HostProjectId
            };
        }

        public async Task Undo()
        {
            var RestoreOrder = Serializer.DeSerializeObject<List<Guid>>(OriginalOrderKey);
            var ProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            await LayerBo.ApplyLayerSort(ProjectId, RestoreOrder);
        }

        public async Task Redo()
        {
            var TemplateOrder = Serializer.DeSerializeObject<List<Guid>>(TemplateOrderKey);
            var ProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            await LayerBo.ApplyLayerSort(ProjectId, TemplateOrder);
        }

        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var OriginalOrder = Serializer.DeSerializeObject<List<Guid>>(OriginalOrderKey);
            var TemplateOrder = Serializer.DeSerializeObject<List<Guid>>(TemplateOrderKey);

            // Maps each id through GetVersionedId and keeps the list order, so Undo and Redo
            // replay the same orderings on the versioned layer ids.
            var VersionedOriginalOrder = OriginalOrder.Select(id=>versionDictionary.GetVersionedId(id)).ToList();
            var VersionedTemplateOrder = TemplateOrder.Select(id => versionDictionary.GetVersionedId(id)).ToList();

            serializeDto(VersionedOriginalOrder, VersionedTemplateOrder, ProjectId);
            return Serializer.SerializationData;
        }
    }
}
