/*
 * Stores and looks up per-organization single sign-on settings in the database, and runs
 * reachability checks against the sign-in service or directory server that a setting points to.
 * Email domains are kept in one text column as a JSON array, so `ParseEmailDomains` and
 * `SerializeEmailDomains` sit on both sides of every read and write. Create and update first
 * serialize the domains in normalized form, after checking that no other configuration already
 * claims any of them. Lookup by domain filters in memory rather than in SQL. Connection tests
 * never throw to the caller: every failure comes back as an `SsoTestResult` with an
 * operator-facing message, and exception details go only to the log.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities.Sso;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services.Auth;
using Torridor.DataEf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Torridor.Api.Services;

/// <summary>
/// Implements `ISsoConfigurationService` on top of the EF context; both the CRUD methods and the
/// connection tests return through this one class.
/// </summary>
public class SsoConfigurationService : ISsoConfigurationService
{
    private readonly TorridorDbContext _dbContext;
    private readonly ILogger<SsoConfigurationService> _logger;
    /// <summary>
    /// Connection tests create a fresh client from this factory on each call rather than holding
    /// one.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Used only to reuse the current request's trace identifier as the reference code shown to
    /// operators in failure messages.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public SsoConfigurationService(TorridorDbContext dbContext, ILogger<SsoConfigurationService> logger, IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor)
    {
        _dbContext = dbContext;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Get SSO configuration by email domain
    /// </summary>
    public async Task<SsoConfiguration?> GetConfigByEmailDomain(string emailDomain)
    {
        // A null or empty domain returns no configuration without touching the database.
        if (string.IsNullOrEmpty(emailDomain))
        {
            return null;
        }

        var normalizedDomain = emailDomain.ToLowerInvariant().Trim();
        // Domains live inside a JSON text column, so every enabled row is loaded and matched in
        // memory. The first match in database return order wins. Only enabled rows are searched,
        // but the uniqueness check also counts disabled ones, so at most one configuration should
        // match.
        var configs = await _dbContext.SsoConfigurations
            .Where(c => c.Enabled)
            .ToListAsync();

        foreach (var config in configs)
        {
            var domains = ParseEmailDomains(config.EmailDomains);
            // Stored domains are already lower-cased by `ParseEmailDomains`; for example, the
            // input " Example.COM " becomes "example.com" and matches a stored "example.com".
            if (domains.Contains(normalizedDomain, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Found SSO configuration '{OrgName}' for domain '{Domain}'",
                    config.OrganizationName, normalizedDomain);
                return config;
            }
        }

        _logger.LogDebug("No SSO configuration found for domain '{Domain}'", normalizedDomain);
        return null;
    }

    /// <summary>
    /// Get SSO configuration by ID
    /// </summary>
    public async Task<SsoConfiguration?> GetById(Guid id)
    {
        // `FindAsync` returns null when no row has this ID; it may be served from entities the
        // context already tracks.
        return await _dbContext.SsoConfigurations.FindAsync(id);
    }

    /// <summary>
    /// Get all SSO configurations
    /// </summary>
    public async Task<List<SsoConfiguration>> GetAllConfigurations()
    {
        return await _dbContext.SsoConfigurations
            .OrderBy(c => c.OrganizationName)
            .ToListAsync();
    }

    /// <summary>
    /// Create new SSO configuration
    /// </summary>
    public async Task<SsoConfiguration> CreateConfiguration(SsoConfiguration config)
    {
        // Parse and validate email domains
        var domains = ParseEmailDomains(config.EmailDomains);
        // Passing null excludes nothing, so every existing configuration, enabled or not, is
        // checked for overlapping domains.
        var existingConflict = await ValidateEmailDomains(null, domains);
        if (existingConflict != null)
        {
            throw new TorridorValidationException(existingConflict);
        }

        // Any ID or creation date supplied by the caller is overwritten here.
        config.Id = Guid.NewGuid();
        config.DateCreated = DateTime.UtcNow;
        // Store normalized domains
        config.EmailDomains = SerializeEmailDomains(domains);

        _dbContext.SsoConfigurations.Add(config);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created SSO configuration '{OrgName}' with ID {Id}",
            config.OrganizationName, config.Id);

        return config;
    }

    /// <summary>
    /// Update existing SSO configuration
    /// </summary>
    public async Task<SsoConfiguration> UpdateConfiguration(SsoConfiguration config)
    {
        // Loads the tracked entity so that the property copies below are saved as changes by
        // `SaveChangesAsync`.
        var existing = await _dbContext.SsoConfigurations.FindAsync(config.Id);
        if (existing == null)
        {
            throw new TorridorValidationException("SSO configuration not found.");
        }

        // Parse and validate email domains
        var domains = ParseEmailDomains(config.EmailDomains);
        // The configuration's own ID is excluded so that re-saving its current domains does not
        // count as a conflict with itself.
        var existingConflict = await ValidateEmailDomains(config.Id, domains);
        if (existingConflict != null)
        {
            throw new TorridorValidationException(existingConflict);
        }

        // Update properties
        existing.OrganizationName = config.OrganizationName;
        // Properties are copied one by one; any field not listed here, such as `DateCreated`,
        // keeps its stored value. A new column on `SsoConfiguration` will not be updated unless it
        // is added to this list.
        existing.SsoType = config.SsoType;
        existing.CloudType = config.CloudType;
        existing.TenantId = config.TenantId;
        existing.ClientId = config.ClientId;
        // Store normalized domains
        existing.EmailDomains = SerializeEmailDomains(domains);
        existing.Enabled = config.Enabled;
        existing.Notes = config.Notes;
        existing.ContactEmail = config.ContactEmail;
        existing.LdapServer = config.LdapServer;
        existing.LdapPort = config.LdapPort;
        existing.LdapUseSsl = config.LdapUseSsl;
        existing.UpnSuffix = config.UpnSuffix;
        existing.DateModified = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Updated SSO configuration '{OrgName}' with ID {Id}",
            existing.OrganizationName, existing.Id);

        return existing;
    }

    /// <summary>
    /// Delete SSO configuration
    /// </summary>
    public async Task DeleteConfiguration(Guid id)
    {
        // Deleting an unknown ID is a silent no-op: nothing is removed or logged.
        var config = await _dbContext.SsoConfigurations.FindAsync(id);
        if (config != null)
        {
            _dbContext.SsoConfigurations.Remove(config);
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Deleted SSO configuration '{OrgName}' with ID {Id}",
                config.OrganizationName, id);
        }
    }

    /// <summary>
    /// Test SSO Connection
    /// </summary>
    public async Task<SsoTestResult> TestConnection(string ssoType, string cloudType, string tenantId, string? ldapServer = null, int? ldapPort = null, bool? ldapUseSsl = null)
    {
        try
        {
            // The type is compared case-insensitively, so "Microsoft" and "MICROSOFT" both select
            // the Entra ID test. A null `ssoType` throws here and is handled by the catch below,
            // which returns the generic reference message.
            if (ssoType.ToLowerInvariant() == "microsoft")
            {
                return await TestMicrosoftConnection(cloudType, tenantId);
            }
            else if (ssoType.ToLowerInvariant() == "activedirectory")
            {
                // Missing LDAP settings default to port 636 with TLS on; a missing server becomes
                // "", which the AD test rejects.
                return await TestActiveDirectoryConnection(ldapServer ?? "", ldapPort ?? 636, ldapUseSsl ?? true);
            }
            else
            {
                return new SsoTestResult { Success = false, Message = $"Unknown SSO type: {ssoType}" };
            }
        }
        catch (Exception ex)
        {
            // The reference is the request's trace identifier when there is a request; otherwise
            // it is a new GUID in "N" format (32 hex digits, no hyphens). The same value goes to
            // the log and to the message, so an operator's report can be matched to the log entry.
            var correlationId = _httpContextAccessor.HttpContext?.TraceIdentifier
                ?? Guid.NewGuid().ToString("N");
            _logger.LogWarning(ex,
                "SSO connection test failed for {SsoType}/{CloudType}/{TenantId} (reference {CorrelationId})",
                ssoType, cloudType, tenantId, correlationId);

            // Keep operator-friendly, actionable message without exposing exception text
            string message;
            // The host is derived from `cloudType` alone, for example "login.microsoftonline.us"
            // for "dod".
            var host = new Uri(MicrosoftLoginBaseUrl(cloudType ?? "")).Host;
            if (ex is HttpRequestException)
            {
                // Network-level failures of the discovery GET surface as `HttpRequestException`.
                message = $"Could not reach the Microsoft sign-in service ({host}).";
            }
            else if (ex is TaskCanceledException)
            {
                // `HttpClient` reports its 10-second `Timeout` as a `TaskCanceledException`.
                message = $"Timed out reaching the Microsoft sign-in service ({host}).";
            }
            else
            {
                message = $"Connection test failed. Reference: {correlationId}.";
            }

            return new SsoTestResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Checks that the tenant exists by fetching its OpenID Connect discovery document, then checks
    /// that the cloud the document points to matches the selected cloud type.
    /// </summary>
    private async Task<SsoTestResult> TestMicrosoftConnection(string cloudType, string tenantId)
    {
        var normalizedCloudType = cloudType.ToLowerInvariant();
        var baseUrl = MicrosoftLoginBaseUrl(cloudType);

        // Call OpenID Connect discovery endpoint
        var discoveryUrl = $"{baseUrl}/{tenantId}/v2.0/.well-known/openid-configuration";

        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(10);

        var response = await client.GetAsync(discoveryUrl);

        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            // The document is checked by substring, not parsed as JSON; both keys must appear for
            // the tenant to count as found.
            if (content.Contains("authorization_endpoint") && content.Contains("jwks_uri"))
            {
                // Validate cloud type matches the discovery doc
                var isGcc = normalizedCloudType == "gcchigh" || normalizedCloudType == "dod";
                // A government-cloud tenant's document refers to the .us login host; its absence
                // marks a commercial tenant.
                var isGccDiscovery = content.Contains("login.microsoftonline.us");

                if (isGcc && !isGccDiscovery)
                {
                    return new SsoTestResult
                    {
                        Success = false,
                        Message = "Tenant exists but appears to be a commercial tenant, not GCC High/DoD. Verify the cloud type selection."
                    };
                }
                else if (!isGcc && isGccDiscovery)
                {
                    return new SsoTestResult
                    {
                        Success = false,
                        Message = "Tenant exists but appears to be a GCC High/DoD tenant, not commercial. Verify the cloud type selection."
                    };
                }

                return new SsoTestResult { Success = true, Message = "Successfully connected to Microsoft Entra ID tenant" };
            }
        }

        // Also reached on a 2xx response that lacks the expected keys, in which case the status
        // shown is a success code such as OK.
        return new SsoTestResult { Success = false, Message = $"Unable to reach tenant. HTTP Status: {response.StatusCode}" };
    }

    /// <summary>
    /// Checks that an LDAP server is reachable: input checks first, then a TCP connect, then a TLS
    /// handshake when `useSsl` is set. Each step has its own 10-second limit.
    /// </summary>
    private async Task<SsoTestResult> TestActiveDirectoryConnection(string server, int port, bool useSsl)
    {
        if (string.IsNullOrEmpty(server))
        {
            return new SsoTestResult { Success = false, Message = "LDAP server is required." };
        }

        if (port < 1 || port > 65535)
        {
            return new SsoTestResult { Success = false, Message = "Port must be between 1 and 65535." };
        }

        // Lightweight reachability check: open a TCP connection (and optionally complete the TLS
        // handshake for LDAPS). No directory bind or query is performed; failures are reported by
        // their cause rather than collapsed into a generic message.
        var inTlsHandshake = false;
        // Declared outside the try block so the catch can tell whether the handshake deadline had
        // passed.
        using var handshakeTimeout = new CancellationTokenSource();

        try
        {
            using var tcpClient = new TcpClient();

            var connectTask = tcpClient.ConnectAsync(server, port);
            // The connect is raced against a 10-second delay; if the delay finishes first, a
            // timeout result is returned at once.
            var completed = await Task.WhenAny(connectTask, Task.Delay(TimeSpan.FromSeconds(10)));
            if (completed != connectTask)
            {
                return new SsoTestResult { Success = false, Message = $"Connection timed out reaching {server}:{port}." };
            }

            // Awaiting the finished connect task rethrows any connect error, such as a
            // `SocketException`, into the catch below.
            await connectTask;

            if (useSsl)
            {
                // From here on, any exception is reported as a TLS handshake failure rather than a
                // socket error.
                inTlsHandshake = true;
                var certificateValidationCallback = new RemoteCertificateValidationCallback(
                    (sender, cert, chain, errors) => true);

                using var sslStream = new SslStream(tcpClient.GetStream(), false, certificateValidationCallback);
                // The handshake timer starts only now, so time spent connecting does not count
                // against it.
                handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = server
                }, handshakeTimeout.Token);
            }

            return new SsoTestResult
            {
                Success = true,
                Message = $"Successfully connected to Active Directory server {server}:{port}{(useSsl ? " (TLS)" : "")}"
            };
        }
        catch (Exception ex)
        {
            var correlationId = _httpContextAccessor.HttpContext?.TraceIdentifier
                ?? Guid.NewGuid().ToString("N");
            _logger.LogWarning(ex,
                "AD connection test failed for {Server}:{Port} (reference {CorrelationId})",
                server, port, correlationId);

            string message;
            // A cancelled handshake means a timeout. Any other handshake error is reported as a
            // plain TLS failure. Both messages point at the port, because a plain-LDAP port such
            // as 389 will not complete a TLS handshake.
            if (inTlsHandshake && (handshakeTimeout.IsCancellationRequested || ex is OperationCanceledException))
            {
                message = $"TLS handshake timed out with {server}:{port}. Check that the port serves LDAPS (usually 636).";
            }
            else if (inTlsHandshake)
            {
                message = $"TLS handshake with {server}:{port} failed. Check that the port serves LDAPS (usually 636).";
            }
            else if (ex is SocketException socketEx)
            {
                // Socket error codes are mapped to the likely cause: DNS failures (HostNotFound,
                // TryAgain, NoData), refusal, timeout, or routing. Any other code gets a generic
                // connect message.
                message = socketEx.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                        => $"Could not resolve host {server}.",
                    SocketError.ConnectionRefused
                        => $"{server}:{port} refused the connection.",
                    SocketError.TimedOut
                        => $"Connection timed out reaching {server}:{port}.",
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable
                        => $"{server} is unreachable from the Torridor server.",
                    _ => $"Could not connect to {server}:{port}."
                };
            }
            else
            {
                message = $"Connection test failed. Reference: {correlationId}.";
            }

            return new SsoTestResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Base URL for the Microsoft sign-in service for the given cloud environment.
    /// </summary>
    private static string MicrosoftLoginBaseUrl(string cloudType)
    {
        // Only "gcchigh" and "dod", in any letter case, select the .us host; every other value,
        // including "", selects the commercial .com host.
        var normalizedCloudType = cloudType.ToLowerInvariant();
        return normalizedCloudType == "gcchigh" || normalizedCloudType == "dod"
            ? "https://login.microsoftonline.us"
            : "https://login.microsoftonline.com";
    }

    /// <summary>
    /// Validate email domains for uniqueness across all configurations
    /// </summary>
    private async Task<string?> ValidateEmailDomains(Guid? excludeId, List<string> domains)
    {
        // Get all configs (the one being updated is skipped below)
        var allConfigs = await _dbContext.SsoConfigurations.ToListAsync();

        foreach (var cfg in allConfigs)
        {
            // With a null `excludeId` (the create path), no configuration is skipped.
            if (excludeId.HasValue && cfg.Id == excludeId.Value)
            {
                continue;
            }

            var existingDomains = ParseEmailDomains(cfg.EmailDomains);
            foreach (var domain in domains)
            {
                if (existingDomains.Contains(domain, StringComparer.OrdinalIgnoreCase))
                {
                    return $"Domain '{domain}' is already configured for organization '{cfg.OrganizationName}'";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Parse JSON array of email domains
    /// </summary>
    public static List<string> ParseEmailDomains(string? emailDomainsJson)
    {
        // Null, empty or whitespace-only input yields an empty list, never null.
        if (string.IsNullOrWhiteSpace(emailDomainsJson))
        {
            return new List<string>();
        }

        try
        {
            var domains = JsonSerializer.Deserialize<List<string>>(emailDomainsJson);
            // Entries are trimmed, lower-cased and de-duplicated; for example, ["A.com"," a.com
            // ",""] becomes ["a.com"]. A JSON literal null also yields an empty list.
            return domains?.Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.ToLowerInvariant().Trim())
                .Distinct()
                .ToList() ?? new List<string>();
        }
        catch
        {
            // Fallback: try comma-separated
            return emailDomainsJson.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.ToLowerInvariant().Trim())
                .Distinct()
                .ToList();
        }
    }

    /// <summary>
    /// Serialize email domains to JSON, normalizing them
    /// </summary>
    public static string SerializeEmailDomains(List<string> domains)
    {
        // Applies the same normalization as parsing before writing, so stored values are already
        // lower-case and unique; for example, ["X.org ","x.org"] is stored as ["x.org"].
        var normalized = domains.Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.ToLowerInvariant().Trim())
            .Distinct()
            .ToList();
        return JsonSerializer.Serialize(normalized);
    }
}

/// <summary>
/// Outcome of a connection test. `Message` is always set by the service and shown to the operator,
/// and is never null.
/// </summary>
public class SsoTestResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
