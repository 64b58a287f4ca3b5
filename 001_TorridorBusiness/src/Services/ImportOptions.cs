namespace Torridor.Business.Services;

/// <summary>
/// Backpressure for project map-snapshot writes. The snapshot/thumbnail upload
/// decodes and re-encodes full-resolution images, so a concurrent burst (an export
/// run gone wild, or a tablet flushing a backlog) can exhaust memory. A write holds
/// a slot for its whole duration; when every slot is busy the next waits in a FIFO
/// queue up to <see cref="MaxQueued"/> deep; beyond that — or after
/// <see cref="QueueWaitSeconds"/> — the request is rejected with 429.
///
/// Defaults are process-local (<see cref="MaxConcurrent"/> and <see cref="MaxQueued"/>).
/// Operators tune these and <see cref="QueueWaitSeconds"/> via appsettings.
/// </summary>
public class ImportOptions
{
    /// <summary>
    /// Hard cap on a single uploaded snapshot, independent of the global
    /// MaxRequestBodyBytes. Exceeding it is rejected with 400 before the body is
    /// buffered. Default 128 MiB — well above any genuine snapshot.
    /// </summary>
    public long MaxSnapshotBytes { get; set; } = 134217728L;

    /// <summary>
    /// Maximum concurrent snapshot writes (image process/encode windows).
    /// Must be ≥ 1; process-local.
    /// </summary>
    public int MaxConcurrent { get; set; } = 2;

    /// <summary>
    /// Maximum snapshot writes allowed to wait for a slot. Must be ≥ 0; process-local.
    /// </summary>
    public int MaxQueued { get; set; } = 8;

    /// <summary>
    /// How long a queued write waits for a slot before it is rejected with 429.
    /// </summary>
    public int QueueWaitSeconds { get; set; } = 30;
}
