/*
 * Buffers imagery ids in one in-memory channel shared by enqueuers and readers, so both sides must
 * use the same instance to see the same ids.
 */
using System.Threading.Channels;

namespace Torridor.Business.Services.Imagery;

public class ImageryConversionQueue : IImageryConversionQueue
{
    /// <summary>
    /// Holds at most 1000 ids; once it is full, writers wait rather than dropping ids.
    /// </summary>
    private readonly Channel<Guid> _channel = Channel.CreateBounded<Guid>(new BoundedChannelOptions(1000)
    {
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = false,
        SingleWriter = false
    });

    public Task EnqueueAsync(Guid imageryId, CancellationToken ct = default)
        => _channel.Writer.WriteAsync(imageryId, ct).AsTask();

    public IAsyncEnumerable<Guid> ReadAllAsync(CancellationToken ct)
        => _channel.Reader.ReadAllAsync(ct);
}
