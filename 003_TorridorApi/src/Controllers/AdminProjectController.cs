/*
 * Exposes admin project management under api/admin/projects, with every action passing its route
 * or body input straight to the injected project business object and returning that object's
 * result unchanged. The TorridorAuth attribute on the class covers all actions. Details and list
 * are answered synchronously, and the other actions await the business object.
 */
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.DTO.Projects;

namespace Torridor.Api.Controllers;

[Produces("application/json")]
[Route("api/admin/projects")]
[TorridorAuth]
public class AdminProjectController
{
    public IAdminProjectBusinessObject AdminProjectBo { get; }

    public AdminProjectController(IAdminProjectBusinessObject AdminProjectBo)
    {
        this.AdminProjectBo = AdminProjectBo;
    }

    [HttpPost]
    [Route("add")]
    public async Task<ProjectDetailsDto> Add([FromBody] ProjectDetailsDto template)
    {
        return await AdminProjectBo.Add(template);
    }

    [HttpPost]
    [Route("update")]
    public async Task<ProjectDetailsDto> Update([FromBody] ProjectDetailsDto template)
    {
        return await AdminProjectBo.Update(template);
    }

    /// <summary>
    /// Deletion is a POST, not an HTTP DELETE, and the Guid route constraint means a non-GUID id
    /// matches no route.
    /// </summary>
    [HttpPost]
    [Route("delete/{Id:Guid}")]
    public async Task Delete(Guid Id)
    {
        await AdminProjectBo.Delete(Id);
    }

    [HttpGet]
    [Route("details/{Id:Guid}")]
    public ProjectDetailsDto Details(Guid Id)
    {
        return AdminProjectBo.Details(Id);
    }

    [HttpPost]
    [Route("toggle/{Id:guid}/on")]
    public async Task ToggleOn(Guid Id)
    {
        await AdminProjectBo.Toggle(Id, true);
    }

    [HttpPost]
    [Route("toggle/{Id:guid}/off")]
    public async Task ToggleOff(Guid Id)
    {
        await AdminProjectBo.Toggle(Id, false);
    }

    [HttpGet]
    [Route("list")]
    public IEnumerable<ProjectInfo> Get()
    {
        return AdminProjectBo.Get();
    }
}
