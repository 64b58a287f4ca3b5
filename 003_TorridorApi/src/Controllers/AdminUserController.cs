/*
 * Exposes the same set of admin operations for users under api/admin/users, with each action
 * forwarding its input to the injected user business object behind the class-level TorridorAuth
 * attribute. Toggle on and off call the same Toggle method and differ only in the flag they pass.
 */
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.DTO.Users;
using System.Security.Authentication;

namespace Torridor.Api.Controllers;

[Produces("application/json")]
[Route("api/admin/users")]
[TorridorAuth]
public class AdminUserController
{
    public IAdminUserBusinessObject AdminUserBo { get; }

    public AdminUserController(IAdminUserBusinessObject AdminUserBo)
    {
        this.AdminUserBo = AdminUserBo;
    }

    [HttpPost]
    [Route("add")]
    public async Task<UserDetailsDto> Add([FromBody] UserDetailsDto template)
    {
        return await AdminUserBo.Add(template);
    }

    [HttpPost]
    [Route("update")]
    public async Task<UserDetailsDto> Update([FromBody] UserDetailsDto template)
    {
        return await AdminUserBo.Update(template);
    }

    [HttpPost]
    [Route("delete/{Id:guid}")]
    public async Task Delete(Guid Id)
    {
        await AdminUserBo.Delete(Id);
    }

    [HttpGet]
    [Route("details/{Id:Guid}")]
    public UserDetailsDto Details(Guid Id)
    {
        return AdminUserBo.Details(Id);
    }

    [HttpPost]
    [Route("toggle/{Id:guid}/on")]
    public async Task ToggleOn(Guid Id)
    {
        await AdminUserBo.Toggle(Id, true);
    }

    [HttpPost]
    [Route("toggle/{Id:guid}/off")]
    public async Task ToggleOff(Guid Id)
    {
        await AdminUserBo.Toggle(Id, false);
    }

    /// <summary>
    /// With no Route attribute of its own, this list action answers a GET on api/admin/users itself
    /// rather than on a list path.
    /// </summary>
    [HttpGet]
    public IEnumerable<UserInfo> Get()
    {
        return AdminUserBo.Get();
    }
}
