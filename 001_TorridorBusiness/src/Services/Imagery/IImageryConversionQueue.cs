/*
 * Enqueues imagery ids for conversion and exposes them to a reader as a cancellable async stream.
 */
namespace Torridor.Business.Services.Imagery
{
    public interface IImageryConversionQueue
    {
        Task EnqueueAsync(Guid imageryId, CancellationToken ct = default);
        IAsyncEnumerable<Guid> ReadAllAsync(CancellationToken ct);
    }
}
