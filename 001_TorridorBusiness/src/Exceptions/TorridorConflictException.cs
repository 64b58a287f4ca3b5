using System.Data.Common;

namespace Torridor.Business.Exceptions;

/// <summary>
/// Thrown when a sync push conflicts with newer client edits.
/// </summary>
public class TorridorConflictException : Exception
{
    /// <summary>
    /// Code set by callers that also attach ConflictDetails for the affected features.
    /// </summary>
    public const string FeatureConflictCode = "feature-conflict";

    /// <summary>
    /// The machine-readable code for lost-lock contention. Its message is re-exported —
    /// the desktop alert and the browser dialog show the same words.
    /// </summary>
    public const string BusyCode = "busy";

    public const string BusyMessage = "This project is busy saving other changes. Try again.";

    public TorridorConflictException(string message) : base(message)
    {
    }

    /// <summary>
    /// Only this overload sets Code and Details. The message-only constructor leaves both null.
    /// </summary>
    public TorridorConflictException(string message, string? code, ConflictDetails? details = null, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Details = details;
    }

    public string? Code { get; }
    public ConflictDetails? Details { get; }

    /// <summary>
    /// True when exception is caused by lost lock (55P03 = lock_not_available) or deadlock (40P01).
    /// </summary>
    public static bool IsLockFailure(Exception exception)
    {
        // The whole InnerException chain is walked, so a DbException wrapped at any depth, as
        // inside DbUpdateException, is still found.
        var current = exception as Exception;
        while (current != null)
        {
            // Only DbException instances are checked. Other exceptions in the chain are skipped,
            // not treated as a stop.
            if (current is DbException dbEx)
            {
                var sqlState = dbEx.SqlState;
                if (sqlState == "55P03" || sqlState == "40P01")
                    return true;
            }
            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Busy always carries BusyCode and no details.
    /// </summary>
    public static TorridorConflictException Busy(Exception? innerException = null)
        => new(BusyMessage, BusyCode, null, innerException);
}

public class ConflictDetails
{
    public List<FeatureConflict> Conflicts { get; set; } = new();
}

public class FeatureConflict
{
    public Guid FeatureId { get; set; }
    public bool Deleted { get; set; }
    public string FeatureName { get; set; } = "";
    public List<FeatureConflictItem> Items { get; set; } = new();
}

public class FeatureConflictItem
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Theirs { get; set; } = "";
    public string? Forced { get; set; }
}
