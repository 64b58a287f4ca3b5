/*
 * Lets an authenticated SignalR connection subscribe to and unsubscribe from the groups that
 * DefaultNotificationService sends to. Project groups are named by the project id string. Customer
 * groups are named by the caller's customer id, which comes from AuthService rather than from the
 * client. Each method runs its authorization call before changing group membership.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Torridor.Api.Services.auth;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.Services.Auth;
using System;
using System.Threading.Tasks;

namespace Torridor.Api.Services.Notification;
/// <summary>
/// Authenticated SignalR hub. Connections join groups for the projects
/// the caller can read, or for the caller's customer.
/// </summary>
[TorridorAuth]
public class EditsHub(IAuthService authService) : Hub<IEditsHub>
{
    protected override void Dispose(bool disposing)
    {
        AuthService = null;
        base.Dispose(disposing);
    }

    public IAuthService AuthService { get; private set; } = authService;

    public Task ConnectProject(string ProjectId)
    {
        // Guid.Parse throws FormatException on a malformed id, before any authorization or group
        // change. The group is named by the string exactly as passed.
        AuthService.AuthorizeProjectReader(Guid.Parse(ProjectId));
        return Groups.AddToGroupAsync(Context.ConnectionId, ProjectId);
    }

    public Task DisconnectProject(string ProjectId)
    {
        AuthService.AuthorizeProjectReader(Guid.Parse(ProjectId));
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, ProjectId);
    }

    public Task ConnectCustomer()
    {
        var user = AuthService.AuthorizeActiveUser();
        return Groups.AddToGroupAsync(Context.ConnectionId, user.CustomerId.ToString());
    }

    public Task DisconnectCustomer()
    {
        var user = AuthService.AuthorizeActiveUser();
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, user.CustomerId.ToString());
    }
}
