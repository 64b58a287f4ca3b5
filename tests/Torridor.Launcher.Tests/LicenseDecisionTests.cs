/*
 * Tests how LicenseDecision.Decide picks a seed license and an effective license from candidate
 * files. The database has no license and a cached blob is available. Every candidate is already
 * reported valid, and Decide fixes everything else, so each test varies only the offered files.
 */
using Torridor.Launcher.Services;

namespace Torridor.Launcher.Tests;

/// <summary>
/// LicenseDecision's rules over license information as the validator would report it; no license
/// is signed here.
/// </summary>
public class LicenseDecisionTests
{
    /// <summary>
    /// Fixed UTC instant used for every expiry and file time, so each comparison with the clock is
    /// exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Database side with no license but a default customer, so only the offered files can seed a
    /// license.
    /// </summary>
    private static readonly DbLicense EmptyDatabase = new(DbLicenseState.NoLicense, null, HasDefaultCustomer: true, LastSetUtc: null);

    /// <summary>
    /// The candidate's name and blob both come from the blob text. Its expiry is Now plus the given
    /// days. Its file time defaults to one hour before Now, so a file counts as dated in the past
    /// unless fileTime says otherwise.
    /// </summary>
    private static LicenseCandidate Offered(string blob, string licensee, int expiresInDays, bool trial = false, DateTime? fileTime = null) =>
        new($"Downloads ({blob})", blob,
            new LicenseInfo(true, Now.AddDays(expiresInDays), licensee, trial, "<License>" + blob + "</License>"),
            fileTime ?? Now.AddHours(-1));

    /// <summary>
    /// The cache blob "cached" is what EffectiveBlob falls back to when no file seeds a license, as
    /// the last test checks.
    /// </summary>
    private static LicenseDecisionResult Decide(params LicenseCandidate[] candidates) =>
        LicenseDecision.Decide(EmptyDatabase, null, candidates, cacheBlob: "cached", validatorAvailable: true, nowUtc: Now);

    [Fact]
    public void PaidBeatsTrialEvenWhenTheTrialRunsLonger()
    {
        // The trial runs 700 days against the paid license's 300, so the paid license winning
        // means trial status outranks expiry.
        var result = Decide(Offered("trial", "Acme", 700, trial: true), Offered("paid", "Acme", 300));

        Assert.Equal("paid", result.SeedBlob);
        Assert.Equal("paid", result.EffectiveBlob);
    }

    [Fact]
    public void FilesDatedAheadOfTheClockAreIgnored()
    {
        // The file dated one hour after Now loses even though it expires 600 days later than the
        // other.
        var result = Decide(Offered("planted", "Acme", 900, fileTime: Now.AddHours(1)), Offered("current", "Acme", 300));

        Assert.Equal("current", result.SeedBlob);
    }

    [Fact]
    public void FilesForTwoLicenseesSeedNothing()
    {
        // Both files are valid and equal in length but name different licensees, so neither is
        // chosen and the cached blob stays effective.
        var result = Decide(Offered("acme", "Acme", 300), Offered("globex", "Globex", 300));

        Assert.Null(result.SeedBlob);
        Assert.Equal("cached", result.EffectiveBlob);
        Assert.Contains("different licensees", result.Reason);
    }
}
