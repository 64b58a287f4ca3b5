using System.Collections.Concurrent;
using Microsoft.Extensions.Options;

namespace Torridor.Api.Services;

/// <summary>
/// In-process only: the counts live in this instance's memory, so separate nodes or processes each
/// enforce their own limits.
/// </summary>
public class ExportConcurrencyGuard
{
    private readonly SemaphoreSlim _slots;
    private readonly ConcurrentDictionary<Guid, byte> _running = new();

    public ExportConcurrencyGuard(IOptions<ExportOptions> options)
    {
        // Clamped so a zero or negative MaxConcurrent still allows one export instead of blocking
        // every request.
        var max = Math.Max(1, options.Value.MaxConcurrent);
        _slots = new SemaphoreSlim(max, max);
    }

    // Claim the per-user slot first (a user may only have one export in flight), then a global
    // concurrency slot. Non-blocking on both: a second export while one is running is rejected
    // immediately rather than silently queueing behind a long job. Best-effort single-node throttling.
    public ExportEntryResult TryEnter(Guid userId)
    {
        if (!_running.TryAdd(userId, 0))
        {
            return ExportEntryResult.UserBusy;
        }

        if (!_slots.Wait(0))
        {
            // Undo the user claim, or that user would stay marked busy forever after a server-busy
            // rejection.
            _running.TryRemove(userId, out _);
            return ExportEntryResult.ServerBusy;
        }

        return ExportEntryResult.Ok;
    }

    // Pairs with a successful TryEnter: releases the per-user claim and the global slot together.
    public void Exit(Guid userId)
    {
        // Releases the global slot only when a claim was actually removed, so a duplicate or stray
        // Exit cannot push the semaphore past its count.
        if (_running.TryRemove(userId, out _))
        {
            _slots.Release();
        }
    }
}
