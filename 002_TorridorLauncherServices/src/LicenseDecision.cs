namespace Torridor.Launcher.Services;

/// <summary>The license as read from the database.</summary>
public sealed record DbLicense(
    DbLicenseState State,
    string? Blob,
    bool HasDefaultCustomer,
    DateTime? LastSetUtc)
{
    /// <summary>
    /// Error state makes Decide fall back to the cache without seeding.
    /// </summary>
    public static readonly DbLicense Unreadable = new(DbLicenseState.Error, null, false, null);
}

/// <summary>A license blob offered as a candidate, with what every source can tell us about it.</summary>
/// <param name="Source">Where the blob came from, for logging.</param>
/// <param name="FileTimeUtc">LastWriteTimeUtc of the offered file, if known.</param>
public sealed record LicenseCandidate(
    string Source,
    string? Blob,
    LicenseInfo Info,
    DateTime? FileTimeUtc = null,
    bool IsCache = false);

/// <summary>The outcome of reconciling every license source at startup.</summary>
public sealed record LicenseDecisionResult(string? EffectiveBlob, string? SeedBlob, string Reason);

/// <summary>
/// Pure reconciliation of the license sources at startup: the database license, license files
/// offered as candidates, and the cached license. The database keeps the license unless a
/// candidate for the same licensee is newer.
/// </summary>
public static class LicenseDecision
{
    /// <summary>
    /// A candidate may not post a LastWriteTimeUtc more than this ahead of the clock.
    /// </summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromMinutes(5);

    public static LicenseDecisionResult Decide(
        DbLicense db,
        LicenseInfo? dbInfo,
        IReadOnlyList<LicenseCandidate> candidates,
        string? cacheBlob,
        bool validatorAvailable,
        DateTime nowUtc)
    {
        if (db.State == DbLicenseState.Error)
        {
            // When the database cannot be read, nothing is written back, so a stored license that
            // cannot be seen is never overwritten.
            return new LicenseDecisionResult(cacheBlob, null,
                "database unreadable; using cached license, not seeding");
        }

        // Only a Found state with a non-blank blob counts as a database license; every other
        // state is treated like an empty database.
        var dbBlob = db.State == DbLicenseState.Found && !string.IsNullOrWhiteSpace(db.Blob)
            ? db.Blob
            : null;

        // Nothing in the file can be validated without the key, so it cannot be told from garbage.
        if (!validatorAvailable)
        {
            return new LicenseDecisionResult(dbBlob ?? cacheBlob, null,
                "no licensing public key; cannot validate files, not seeding");
        }

        var dbLicensee = dbBlob != null ? Normalize(dbInfo?.LicenseeName) : null;

        // A database license with no readable licensee cannot be matched to a candidate, so no
        // candidate may seed over it.
        if (dbBlob != null && dbLicensee == null)
        {
            return new LicenseDecisionResult(dbBlob, null,
                "database license has no readable licensee; not seeding over it");
        }

        var eligible = new List<LicenseCandidate>();
        foreach (var c in candidates)
        {
            // Candidates with no expiry cannot be compared by expiry below, so they are dropped
            // here.
            if (!c.Info.IsValid || c.Info.ExpiresAtUtc == null)
                continue; // invalid or without an expiry

            if (c.IsCache)
            {
                // With a default customer, the cache only counts when the database has no license
                // and no recorded last write.
                if (db.HasDefaultCustomer && (dbBlob != null || db.LastSetUtc.HasValue))
                    continue;
            }
            else
            {
                // A file time that predates (or equals) the DB's anchor cannot be a renewal.
                if (c.FileTimeUtc is { } t)
                {
                    if (t > nowUtc + MaxFutureSkew)
                        continue; // more than 5 m ahead; wrong clock or planted file
                    // If the database has no LastSetUtc, any file time that is not in the future
                    // is accepted.
                    if (db.LastSetUtc is { } set && t <= set)
                        continue;
                }
            }

            eligible.Add(c);
        }

        LicenseCandidate? chosen = null;
        string? mismatch = null;

        if (dbBlob != null)
        {
            foreach (var c in eligible)
            {
                if (Normalize(c.Info.LicenseeName) != dbLicensee)
                    continue; // issued to another licensee

                // When the database license itself is invalid, any valid same-licensee candidate
                // may replace it regardless of expiry or trial status.
                if (dbInfo != null && dbInfo.IsValid)
                {
                    // Not newer than what is in the database, or a trial over a paid license.
                    if (c.Info.ExpiresAtUtc <= dbInfo.ExpiresAtUtc
                        || (c.Info.IsTrial && !dbInfo.IsTrial))
                        continue;
                }

                // Among several newer candidates, the one with the latest expiry wins; on a tie,
                // the first one keeps its place.
                if (chosen == null || c.Info.ExpiresAtUtc > chosen.Info.ExpiresAtUtc)
                    chosen = c;
            }
        }
        else
        {
            (chosen, mismatch) = PickForEmptyDatabase(eligible);
        }

        if (chosen != null)
        {
            // The chosen blob becomes both the effective license and the seed, so it is stored in
            // the database.
            return new LicenseDecisionResult(
                chosen.Blob,
                chosen.Blob,
                dbBlob == null
                    ? $"seeding license from {chosen.Source} (database has no license)"
                    : $"seeding license from {chosen.Source} over the {(dbInfo?.IsValid == true ? "older" : "invalid")} database license");
        }

        return dbBlob != null
            ? new LicenseDecisionResult(dbBlob, null, "using the database license")
            : new LicenseDecisionResult(cacheBlob, null, mismatch ?? "no database license and nothing to seed");
    }

    private static (LicenseCandidate? Chosen, string? Mismatch) PickForEmptyDatabase(
        List<LicenseCandidate> eligible)
    {
        if (eligible.Count == 0)
            return (null, null);

        // A paid license always beats a trial, whatever the file's internal expiry says.
        if (eligible.Any(c => !c.Info.IsTrial))
            eligible = eligible.Where(c => !c.Info.IsTrial).ToList();

        // Licensees are compared over the distinct non-cache files only, so the same license
        // found twice counts once.
        var downloads = eligible
            .Where(c => !c.IsCache)
            .DistinctBy(c => c.Info.NormalizedXml)
            .ToList();

        var licensees = downloads
            .Select(c => Normalize(c.Info.LicenseeName))
            .Distinct()
            .ToList();

        if (licensees.Count > 1)
        {
            return (null, "license files in Downloads are issued to different licensees ("
                + string.Join(", ", downloads.Select(c => c.Source)) + "); not seeding, enter the license in-app");
        }

        // When only cache candidates remain, there are no download licensees, so the first
        // eligible entry sets the licensee.
        var licensee = licensees.Count == 1 ? licensees[0] : Normalize(eligible[0].Info.LicenseeName);

        LicenseCandidate? chosen = null;
        foreach (var c in eligible)
        {
            // A cache entry for another licensee is skipped even if it expires later.
            if (Normalize(c.Info.LicenseeName) != licensee)
                continue;
            if (chosen == null || c.Info.ExpiresAtUtc > chosen.Info.ExpiresAtUtc)
                chosen = c;
        }

        return (chosen, null);
    }

    // Case-folding and trimming are enough for "the same licensee".
    private static string? Normalize(string? licensee) =>
        string.IsNullOrWhiteSpace(licensee) ? null : licensee.Trim().ToUpperInvariant();
}
