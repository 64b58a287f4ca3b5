using Microsoft.Extensions.Options;
using Torridor.Business.Services;

namespace Torridor.Api.Services;

/// <summary>
/// Caps concurrent archive imports server-wide and rejects, rather than queues, a call once
/// the short wait budget is exhausted. A plain <see cref="SemaphoreSlim.WaitAsync(int)"/>
/// queue would hold the request open for an unbounded spell; callers pair a true result
/// from <see cref="TryEnterAsync"/> (false = busy) with <see cref="Exit"/> in a finally
/// once processing ends.
/// </summary>
public class ImportConcurrencyGuard
{
	private readonly SemaphoreSlim _slots;
	private readonly int _maxQueued;
	private readonly TimeSpan _queueWait;
	private int _waiting;

	public ImportConcurrencyGuard(IOptions<ImportOptions> options)
	{
		var opts = options.Value;
		int max = Math.Max(1, opts.MaxConcurrent);
		_slots = new SemaphoreSlim(max, max);
		_maxQueued = Math.Max(0, opts.MaxQueued);
		_queueWait = TimeSpan.FromSeconds(Math.Max(0, opts.QueueWaitSeconds));
	}

	/// <summary>True once a slot is held (the caller must pair it with <see cref="Exit"/>).</summary>
	public async Task<bool> TryEnterAsync(CancellationToken ct)
	{
		// Fast path: a free slot is taken without touching the waiter count.
		if (_slots.Wait(0)) return true;

		// Bounded backlog: past MaxQueued waiters, reject instantly instead of queueing.
		if (Interlocked.Increment(ref _waiting) > _maxQueued)
		{
			Interlocked.Decrement(ref _waiting);
			return false;
		}

		try
		{
			// Returns false when the wait budget ends without a slot; cancellation throws instead
			// of returning false.
			return await _slots.WaitAsync(_queueWait, ct);
		}
		finally
		{
			// Decremented whether the wait succeeded, timed out or threw, so the waiter count
			// cannot drift.
			Interlocked.Decrement(ref _waiting);
		}
	}

	/// <summary>
	/// Call only after TryEnterAsync returned true, or the count exceeds the cap and Release throws
	/// SemaphoreFullException.
	/// </summary>
	public void Exit() => _slots.Release();
}
