/*
 * A process exit code and its captured output; Outcome defaults to Exited.
 */
namespace Torridor.Business.Services.Imagery;

public record GdalRunResult(
    int ExitCode,
    string StdOut,
    string StdErrTail,
    GdalRunOutcome Outcome = GdalRunOutcome.Exited);
