/*
 * Health, system-state and telemetry endpoints with absolute routes under api/health and
 * api/system. Only the status check is anonymous; the rest need TorridorAuth. Posting the system
 * message and reading or clearing telemetry also call AuthorizeSystemUser for the Administrator
 * role before doing anything. The broadcast message lives in ISystemStateService: the POST
 * replaces it and pushes it out through the notification service, and the GET reads it back.
 * Services needed by only one action arrive through [FromServices] parameters rather than the
 * constructor.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.DTO;
using Torridor.Business.Process.Statistics;
using Torridor.Business.Services.Auth;
using Torridor.DataEf;

namespace Torridor.Api.Controllers
{
    /// <summary>
    /// There is no class-level route or auth attribute, so every action declares its own.
    /// </summary>
    public class _SystemController : Controller
    {
        public ILogger<_SystemController> Logger { get; private set; }
        public ISystemStateService SystemStateService { get; private set; }

        public _SystemController(ILogger<_SystemController> logger, ISystemStateService systemStateService)
        {
            Logger = logger;
            SystemStateService = systemStateService;
        }

        /// <summary>
        /// Only Logger is cleared; SystemStateService keeps its reference.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Logger = null;
            base.Dispose(disposing);
        }
        /// <summary>
        /// AllowAnyone Version
        /// Can be called at any time to verify the server is responding
        /// </summary>
        [HttpGet]
        [Route("api/health/status")]
        [AllowAnonymous]
        public Task<string> Status()
        {
            Logger.LogInformation("Enter Healthcheck.Status");
            // Fixed reply with no dependencies, so it only proves that the process answers
            // requests.
            return Task.FromResult("ok");
        }

        [HttpGet]
        [Route("api/health/db")]
        [TorridorAuth]
        public async Task<string> DbVersion([FromServices] TorridorDbContext dbContext)
        {
            Logger.LogInformation("Enter Healthcheck.DBVersion");

            // The count forces a real query, so an unreachable database fails here, before the
            // version and migration figures are read. The count itself is not used.
            int dummy = dbContext.Projects.Count();
            // This is the EF Core product version recorded in the model, not the database server
            // version.
            string sVersion = dbContext.Model.GetProductVersion();

            // Applied migrations are read from the database's history table; pending ones are
            // those in the assembly that have not been applied yet. With 12 applied and none
            // pending, the reply ends "Applied Migrations: 12, Pending Migrations: 0".
            int appliedCount = dbContext.Database.GetAppliedMigrations().Count();
            int pendingCount = dbContext.Database.GetPendingMigrations().Count();

            string result = await Task.FromResult($"Version {sVersion}. Applied Migrations: {appliedCount}, Pending Migrations: {pendingCount}");

            return result;
        }
        /// <summary>
        /// Verify the account is valid
        /// </summary>
        [HttpGet]
        [Route("api/health/account")]
        [TorridorAuth]
        public async Task<string> Account([FromServices] IAuthService AuthService)
        {
            Logger.LogInformation("Enter Healthcheck.Account");
            // Authorization and user lookup happen in one call; the reply is just the user's name.
            var user = AuthService.AuthorizeActiveUser();
            return await Task.FromResult(user.Name);
        }

        [HttpGet]
        [Route("api/system/message")]
        [TorridorAuth]
        public Task<SystemMessage> SystemMessage([FromServices] IAuthService AuthService)
        {
            // Returns the current message, which is null after a clear.
            return Task.FromResult(new SystemMessage() { Message = SystemStateService.SystemMessage });
        }

        [HttpPost]
        [Route("api/system/message")]
        [TorridorAuth]
        public Task<SystemMessage> SystemMessage(
            [FromServices] IAuthService AuthService, 
            [FromServices] Torridor.Business.Services.NotificationHub.INotificationService notificationService, 
            [FromBody] Torridor.Business.DTO.SystemMessage Message)
        {
            AuthService.AuthorizeSystemUser(Torridor.Business.DomainEntities.SystemRole.Administrator);
            if (Message is null)
            {
                SystemStateService.SystemMessage = null;
            }
            else
            {
                SystemStateService.SystemMessage = Message.Message;
            }
            // Notifies with the value just stored, so a clear is broadcast as null. The posted
            // body, null on a clear, is echoed back.
            notificationService.NotifySystemMessage(SystemStateService.SystemMessage);
            return Task.FromResult(Message);
        }

        /// <summary>
        /// No role check beyond TorridorAuth; it reports Swagger and imagery conversion capability to
        /// any signed-in user.
        /// </summary>
        [HttpGet]
        [Route("api/system/info")]
        [TorridorAuth]
        public Task<Torridor.Business.DTO.SystemInfoDto> Info(
            [FromServices] Torridor.Business.Services.Imagery.IGdalCapability gdal,
            [FromServices] Torridor.Api.Services.SwaggerSettings swagger)
        {
            return Task.FromResult(new Torridor.Business.DTO.SystemInfoDto
            {
                SwaggerEnabled = swagger.Enabled,
                Imagery = new Torridor.Business.DTO.SystemInfoDto.ImageryInfo
                {
                    AutoConvertSupported = gdal.IsAvailable,
                    GdalVersion = gdal.Version,
                    // Only populated when unavailable.
                    UnavailabilityReason = gdal.IsAvailable ? null : gdal.UnavailabilityReason
                }
            });
        }

        [HttpGet]
        [Route("api/system/telemetry")]
        [TorridorAuth]
        public Task<List<ProcessStat>> Telemetry(
            [FromServices] IAuthService AuthService,
            [FromServices] IProcessStats statsProvider)
        {
            // Each telemetry action repeats this Administrator check, because TorridorAuth alone
            // admits any signed-in caller.
            AuthService.AuthorizeSystemUser(Torridor.Business.DomainEntities.SystemRole.Administrator);
            return Task.FromResult(statsProvider.Statistics);
        }

        [HttpPost]
        [Route("api/system/telemetry/clear")]
        [TorridorAuth]
        public Task ClearTelemetry(
            [FromServices] IAuthService AuthService,
            [FromServices] IProcessStats statsProvider)
        {
            AuthService.AuthorizeSystemUser(Torridor.Business.DomainEntities.SystemRole.Administrator);
            statsProvider.Statistics.Clear();
            return Task.CompletedTask;
        }
    }
}
