namespace Torridor.Api.Services;

public class ExportOptions
{
    // Maximum concurrent export requests served. A request over the cap is rejected immediately
    // rather than queueing. Single-node, in-process only.
    public int MaxConcurrent { get; set; } = 8;

    // Ceiling (seconds) on how long a single export request may run before the server gives up and
    // returns an error, so a large export doesn't keep its connection and worker occupied indefinitely.
    public int MaxRequestSeconds { get; set; } = 14_400;
}
