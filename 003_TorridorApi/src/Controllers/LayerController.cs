/*
 * Exposes HTTP endpoints under api/layers for reading a project's map layers and changing them.
 * Reads go straight to the injected layer business object. Add, remove, update and sort each get a
 * command resolved for the request and run it through the command business object's
 * DoAuthorizedCommand, keyed by a project id. Update has no project id in its route, so it first
 * looks up the layer's host project through the repository.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.Commands.Layer;
using Torridor.Business.DTO.Graphics;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Api.Controllers;

/// <summary>
/// Every action requires TorridorAuth; write actions also pass through DoAuthorizedCommand for the
/// project.
/// </summary>
[Produces("application/json")]
[Route("api/layers")]
[TorridorAuth]
public class LayerController : Controller
{
    /// <summary>
    /// Used only by getHostProjectId, to resolve the repository on each call.
    /// </summary>
    public IServiceProvider ServiceProvider { get; private set; }
    public ILayerBo BO { get; private set; }
    public LayerController(ILayerBo bo, IServiceProvider serviceProvider)
    {
        BO = bo;
        ServiceProvider = serviceProvider;
    }

    protected override void Dispose(bool disposing)
    {
        BO = null;
        ServiceProvider = null;
    }

    /// <summary>
    /// Filters MapLayer entities by id and takes the first HostProjectId; First throws if no layer
    /// matches, so an unknown id fails before any authorization or update runs.
    /// </summary>
    private Guid getHostProjectId(Guid layerId)
    {
        var repo = ServiceProvider.GetService<ITorridorRepository>();
        var layerQuery = repo.Get<Business.DomainEntities.Projects.MapLayer>().Where(l => l.Id == layerId);
        return layerQuery.Select(l => l.HostProjectId).First();            
    }

    /// <summary>
    /// The route token projectId binds to the parameter ProjectId because ASP.NET Core matches
    /// route values without regard to case.
    /// </summary>
    [HttpGet]
    [Route("{projectId:guid}/default")]
    public ProjectDetailsDto.LayerInfo GetDefaultFeatureLayer(Guid ProjectId)
    => BO.GetDefaultFeatureLayer(ProjectId);

    [HttpGet]
    [Route("{projectId:guid}/projectList")]
    public IEnumerable<ProjectDetailsDto.LayerInfo> GetProjectLayers(Guid ProjectId)
    => BO.GetProjectLayers(ProjectId);

    [HttpGet]
    [Route("{Id:guid}/details")]
    public async Task<ProjectDetailsDto.LayerInfo> GetLayerDetails(Guid Id)
    {
        return await BO.GetLayerDetails(Id);
    }

    [HttpGet]
    [Route("{Id:guid}/graphics/feature")]
    public IEnumerable<IMapGraphic> GetLayerGraphics(Guid Id)
    => BO.GetFeatureLayerGraphics(Id);

    /// <summary>
    /// The project to authorize comes from the stored layer, looked up by the body's layer id, not
    /// from anything else the client sends.
    /// </summary>
    [HttpPost]
    [Route("update")]
    public async Task<ProjectDetailsDto.LayerInfo> Update([FromBody] ProjectDetailsDto.LayerInfo TemplateLayer,
        [FromServices] IUpdateLayerCommand updateLayerCommand,
        [FromServices] ICommandBusinessObject commandBo)
    => await commandBo.DoAuthorizedCommand(
            getHostProjectId(TemplateLayer.Id), 
            () => updateLayerCommand.Do(TemplateLayer));

    /// <summary>
    /// The route ProjectId is used both to authorize and as the target project given to the
    /// command.
    /// </summary>
    [HttpPost]
    [Route("{ProjectId:guid}/add")]
    public async Task<ProjectDetailsDto.NewLayerDto> Add([FromBody] ProjectDetailsDto.NewLayerDto NewLayer, Guid ProjectId,
        [FromServices] IAddLayerCommand addLayerCommand,
        [FromServices] ICommandBusinessObject commandBo)
    => await commandBo.DoAuthorizedCommand(ProjectId, () => addLayerCommand.Do(NewLayer, ProjectId));        

    /// <summary>
    /// Only ProjectId is checked for authorization; the command receives both ids.
    /// </summary>
    [HttpPost]
    [Route("{ProjectId:guid}/{LayerId:guid}/remove")]
    public async Task RemoveLayer(Guid ProjectId, Guid LayerId,
    [FromServices] IRemoveLayerCommand removeLayerCommand,
    [FromServices] ICommandBusinessObject commandBo) =>
    await commandBo.DoAuthorizedCommand(
             ProjectId,
             () => removeLayerCommand.Do(LayerId, ProjectId));

    /// <summary>
    /// LayerIds is passed to the command in the order it arrives in the body, and the command's
    /// result is returned as is.
    /// </summary>
    [HttpPost]
    [Route("{ProjectId:guid}/sort")]
    public async Task<IEnumerable<Guid>> ApplyLayerSort(Guid ProjectId, [FromBody] List<Guid> LayerIds,
    [FromServices] ISortLayersCommand sortLayersCommand,
    [FromServices] ICommandBusinessObject commandBo)
    {
        return await commandBo.DoAuthorizedCommand(
            ProjectId,
            () => sortLayersCommand.Do(ProjectId, LayerIds));
    }

    /// <summary>
    /// Visible is bound from the body as a bare JSON boolean, for example true.
    /// </summary>
    [HttpPost]
    [Route("{LayerId:guid}/toggle")]
    public async Task<bool> ToggleLayer(Guid LayerId, [FromBody] bool Visible)
    {
        // Visibility is not an undoable command: ToggleLayer authorises the layer's writer and
        // notifies the project itself.
        return await BO.ToggleLayer(LayerId, Visible);
    }
}
