namespace Torridor.Launcher.Services;

/// <summary>
/// Basic lifecycle management for a background service
/// </summary>
public interface IManagedService : IAsyncDisposable
{
    string Name { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Called after StartAsync; expected to throw if the service exits or never becomes ready.
    /// </summary>
    Task WaitForReadyAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The running process state only; IMonitoredService.CheckHealthAsync covers whether it
    /// answers.
    /// </summary>
    bool IsRunning { get; }
}

/// <summary>
/// Extended service management with periodic health monitoring via HTTP endpoint
/// </summary>
public interface IMonitoredService : IManagedService
{
    /// <summary>
    /// URL to poll for periodic health checks
    /// </summary>
    string HealthCheckUrl { get; }

    /// <summary>
    /// Expected to report failure as false rather than throw, so polling loops can call it freely.
    /// </summary>
    Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default);
}
