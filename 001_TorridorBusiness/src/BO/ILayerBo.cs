/*
 * Declares the layer operations for a project's map: reading layers and their graphics, adding,
 * updating, toggling visibility, removing and reordering layers, and choosing a symbol style for a
 * new layer from the project and a sibling layer type.
 */
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Graphics;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Lib.Symbols;

namespace Torridor.Business.BO
{
    public interface ILayerBo
    {
        /// <summary>
        /// The nullable result leaves room for a project with no default feature layer.
        /// </summary>
        ProjectDetailsDto.LayerInfo? GetDefaultFeatureLayer(Guid ProjectId);
        IEnumerable<ProjectDetailsDto.LayerInfo> GetProjectLayers(Guid ProjectId);
        IEnumerable<IMapGraphic> GetFeatureLayerGraphics(Guid Id);
        Task<ProjectDetailsDto.LayerInfo?> GetLayerDetails(Guid Id);
        Task<ProjectDetailsDto.LayerInfo?> Update(ProjectDetailsDto.LayerInfo TemplateLayer);
        Task<ProjectDetailsDto.NewLayerDto> Add(ProjectDetailsDto.NewLayerDto LayerDetails, Guid ProjectId, bool restoring = false);
        Task<bool> ToggleLayer(Guid LayerId, bool Visible);
        SymbolSet GetNextLayerStyle(Guid ProjectId, MapLayerType siblingLayerType);
        Task RemoveLayer(Guid HostProjectId, Guid Id);
        Task<IEnumerable<Guid>> ApplyLayerSort(Guid ProjectId, IEnumerable<Guid> LayerIds);
    }
}
