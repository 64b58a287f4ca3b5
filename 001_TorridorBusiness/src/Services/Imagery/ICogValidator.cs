/*
 * Validates imagery read from a stream asynchronously and returns a CogValidationResult; the call
 * can be cancelled.
 */
using Torridor.Business.Services.Imagery;

namespace Torridor.Business.Services.Imagery
{
    public interface ICogValidator
    {
        Task<CogValidationResult> ValidateAsync(Stream stream, CancellationToken ct = default);
    }
}
