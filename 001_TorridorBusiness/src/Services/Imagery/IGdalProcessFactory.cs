/*
 * Builds GDAL process start info and runs a process with given arguments, a timeout and
 * cancellation; GdalRunOutcome lists how a run can end.
 */
using System.Diagnostics;

namespace Torridor.Business.Services.Imagery
{
    public enum GdalRunOutcome { Exited, StartFailed, TimedOut, Cancelled }

    public interface IGdalProcessFactory
    {
        ProcessStartInfo CreateStartInfo();
        Task<GdalRunResult> RunAsync(IEnumerable<string> arguments, TimeSpan timeout, CancellationToken ct = default);
    }
}
