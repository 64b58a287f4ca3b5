/*
 * Decides which license blob the local install runs under and keeps the license.slic cache in step
 * with that choice. ResolveAsync reads the cache first. It then reads the System customer's row
 * from the local Postgres, finding the table through information_schema. When a validator exists
 * and the database state is not Error, it also reads a short list of small, recent license files
 * from the user's Downloads folder. Each blob is validated, and the valid ones go to
 * LicenseDecision.Decide; the chosen blob is normalized and cached only when it differs from the
 * old cache. Failures are logged and reduced to empty or null results, so ResolveAsync returns a
 * no-seed result instead of throwing.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Serilog;

namespace Torridor.Launcher.Services;

// Reads the license (<see cref="DbLicense"/>, <see cref="FileLicense"/>) and, in
// <see cref="ResolveAsync"/>, decides which license the local install should run
// under: the one in its own database, a newer <c>.lic</c> file from
// <c>%USERPROFILE%\Downloads</c>, or its cached <c>license.slic</c>.
//
// The file-system side is deliberately conservative: never block on OneDrive
// placeholders (Cloud Files RecallOnOpen / RecallOnDataAccess attributes),
// only read small regular files, and never hash or copy the whole Downloads
// folder — name patterns keep the scan cheap and the result bounded.
public sealed class LicenseService
{
    /// <summary>
    /// Bounds only the wait in FindDownloadsCandidatesAsync; when it expires the caller gets an
    /// empty list.
    /// </summary>
    private static readonly TimeSpan DownloadsScanTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Applied after sorting newest first, so only the 20 most recent matching files are ever read
    /// and validated.
    /// </summary>
    private const int MaxDownloadsCandidates = 20;

    // License file names looked for in Downloads; matching by pattern keeps
    // the scan small.
    private static readonly string[] DownloadsPatterns =
    [
        "license-*.lic",
        "torridor-license*.lic",
        "torridor-license*.slic",
    ];

    // Cloud Files attributes that mean "opening this will download/recall it
    // from OneDrive" — which could block if OneDrive is paused or offline.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    /// <summary>
    /// Tested with a bitwise AND in FindDownloadsCandidates, so a file carrying either flag is
    /// dropped.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>
    /// Schema and table names are interpolated into the SELECT inside double quotes, so only
    /// letters, digits and underscores are accepted; a name such as "my-table" makes the database
    /// read return DbLicense.Unreadable.
    /// </summary>
    private static readonly Regex SafeIdentifier = new(@"^[A-Za-z0-9_]+$", RegexOptions.Compiled);

    /// <summary>
    /// Handed to LicenseValidator.TryCreate, which looks for the public key relative to it.
    /// </summary>
    private readonly string _basePath;

    public LicenseService(string basePath) => _basePath = basePath;

    /// <summary>
    /// Computed on every access from AppHelper.AppDataDir; WriteCacheAtomically uses it as the
    /// rename target and builds its temp name from it.
    /// </summary>
    public string LicensePath => Path.Combine(AppHelper.AppDataDir, "license.slic");

    /// <summary>
    /// Returns the trimmed cache contents, or null when the file is missing, empty, whitespace
    /// only, or cannot be read.
    /// </summary>
    public string? TryReadLicenseBlob()
    {
        try
        {
            if (!File.Exists(LicensePath)) return null;
            var blob = File.ReadAllText(LicensePath).Trim();
            return string.IsNullOrEmpty(blob) ? null : blob;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read license file at {Path}", LicensePath);
            return null;
        }
    }

    public async Task<LicenseResolution> ResolveAsync(PostgresService postgres, CancellationToken ct)
    {
        // Read before anything else so the final comparison can tell whether the chosen license
        // differs from the cache as it was on entry.
        var cacheBefore = TryReadLicenseBlob();

        try
        {
            var validator = LicenseValidator.TryCreate(_basePath);
            if (validator is null)
                Log.Warning("No licensing public key found; license files will not be auto-applied");

            var db = await TryReadLicenseFromDatabaseAsync(postgres, ct);
            // With no validator, dbInfo stays null even when the database holds a blob.
            var dbInfo = db.Blob is not null ? TryValidate(validator, db.Blob, "database license") : null;
            Log.Information("Database license: {State} {Info} (default customer: {HasDefault}, last set: {LastSet:u})",
                db.State, dbInfo?.ToString() ?? "", db.HasDefaultCustomer, db.LastSetUtc);

            var candidates = new List<LicenseCandidate>();

            // Downloads and cache candidates are gathered only when they can be validated and the
            // database read did not end in the Error state; otherwise Decide sees an empty list.
            if (validator is not null && db.State != DbLicenseState.Error)
            {
                foreach (var (path, time) in await FindDownloadsCandidatesAsync(ct))
                {
                    var blob = TryReadBoundedText(path);
                    if (blob is null) continue;
                    var info = TryValidate(validator, blob, path);
                    if (info is null) continue;
                    Log.Debug("License file {File} ({Time:u}): {Info}", path, time, info);
                    candidates.Add(new LicenseCandidate(
                        $"Downloads ({Path.GetFileName(path)})", blob, info, time, IsCache: false));
                }

                // The cache joins the candidates only if it validates; an invalid cache is still
                // passed to Decide as cacheBefore.
                if (cacheBefore is not null)
                {
                    var cacheInfo = TryValidate(validator, cacheBefore, "license.slic cache");
                    if (cacheInfo is not null)
                        candidates.Add(new LicenseCandidate("license.slic cache", cacheBefore, cacheInfo, null, IsCache: true));
                }
            }

            var decision = LicenseDecision.Decide(
                db, dbInfo, candidates, cacheBefore, validatorAvailable: validator is not null, nowUtc: DateTime.UtcNow);
            Log.Information("License decision: {Reason}", decision.Reason);

            var resultBlob = decision.EffectiveBlob;
            // Compares normalized XML, so whitespace or formatting differences alone do not count
            // as a change. A null result with an existing cache still reports CacheChanged but
            // leaves the file in place.
            var cacheChanged = !SameLicense(resultBlob, cacheBefore);
            if (cacheChanged && resultBlob is not null)
                WriteCacheAtomically(resultBlob);

            return new LicenseResolution(decision.SeedBlob, cacheChanged);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License resolution failed; continuing with the cached license and no seeding");
            return new LicenseResolution(SeedBlob: null, CacheChanged: false);
        }
    }

    /// <summary>
    /// Any exception from Validate becomes null and is logged at Debug level, so one bad file only
    /// removes itself from the candidates.
    /// </summary>
    private static LicenseInfo? TryValidate(LicenseValidator? validator, string blob, string source)
    {
        if (validator is null) return null;
        try { return validator.Validate(blob); }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not validate license from {Source}; skipping it", source);
            return null;
        }
    }

    private static bool SameLicense(string? a, string? b)
    {
        // Two blank values count as the same license; one blank and one not count as different.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b);
        // If either blob fails to normalize, the comparison falls back to the trimmed raw text.
        try { return LicenseValidator.NormalizeLicenseXml(a) == LicenseValidator.NormalizeLicenseXml(b); }
        catch { return a.Trim() == b.Trim(); }
    }

    private static async Task<DbLicense> TryReadLicenseFromDatabaseAsync(PostgresService postgres, CancellationToken ct)
    {
        try
        {
            var connStr = postgres.GetConnectionString("siterdb");
            await using var conn = new NpgsqlConnection(connStr);
            await conn.OpenAsync(ct);

            // Finds the table at run time instead of naming it, so a database whose table or
            // columns differ can still be read.
            var (schema, table, hasIsDefault, hasName, hasLastChecked) = await DiscoverCustomerTableAsync(conn, ct);
            if (schema is null || table is null)
            {
                // No such table yet on a fresh install — not an error.
                Log.Debug("No customer table with a LicenseData column yet (fresh database)");
                // A missing table counts as NoLicense, not as a failure, so Downloads and cache
                // candidates are still considered.
                return new DbLicense(DbLicenseState.NoLicense, Blob: null, HasDefaultCustomer: false, LastSetUtc: null);
            }
            if (!SafeIdentifier.IsMatch(schema) || !SafeIdentifier.IsMatch(table))
            {
                Log.Warning("Unexpected customer table name {Schema}.{Table}; not reading the license", schema, table);
                return DbLicense.Unreadable;
            }

            // Only fixed predicates and the table identifiers (validated above) are interpolated.
            var sysPred = hasIsDefault ? "\"IsDefault\" = TRUE" : hasName ? "\"Name\" = 'System'" : null;
            if (sysPred is null)
            {
                Log.Warning("Customer table has neither IsDefault nor Name; cannot identify the System customer");
                return DbLicense.Unreadable;
            }
            // Without a LicenseLastChecked column the query still returns two columns, the second
            // always NULL, so the reader code stays the same.
            var lastCheckedSql = hasLastChecked ? "\"LicenseLastChecked\"" : "NULL::timestamptz";

            await using var cmd = new NpgsqlCommand(
                $"SELECT \"LicenseData\", {lastCheckedSql} FROM \"{schema}\".\"{table}\" WHERE {sysPred} LIMIT 1", conn);
            cmd.CommandTimeout = 10;
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            // No System row gives HasDefaultCustomer false. A row with a blank LicenseData gives
            // NoLicense with HasDefaultCustomer true.
            if (!await reader.ReadAsync(ct))
                return new DbLicense(DbLicenseState.NoLicense, Blob: null, HasDefaultCustomer: false, LastSetUtc: null);

            var blob = reader.IsDBNull(0) ? null : reader.GetString(0);
            DateTime? lastSet = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
            // Relabels the kind without shifting the clock value: 12:00 Unspecified becomes 12:00
            // UTC.
            if (lastSet is { } t && t.Kind != DateTimeKind.Utc)
                lastSet = DateTime.SpecifyKind(t, DateTimeKind.Utc);

            return string.IsNullOrWhiteSpace(blob)
                ? new DbLicense(DbLicenseState.NoLicense, Blob: null, HasDefaultCustomer: true, lastSet)
                : new DbLicense(DbLicenseState.Found, blob.Trim(), HasDefaultCustomer: true, lastSet);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reading the license from the local Postgres failed");
            return DbLicense.Unreadable;
        }
    }

    // Finds a table with a LicenseData column (common names first), then
    // whether it has IsDefault/Name and LicenseLastChecked.
    private static async Task<(string? Schema, string? Table, bool HasIsDefault, bool HasName, bool HasLastChecked)>
        DiscoverCustomerTableAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Only base tables outside the system schemas qualify. A table named Customers or Customer
        // ranks first, and among other matches the pick is whatever the database returns first.
        await using var find = new NpgsqlCommand(
            "SELECT c.table_schema, c.table_name FROM information_schema.columns c " +
            "JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name " +
            "WHERE c.column_name = 'LicenseData' AND t.table_type = 'BASE TABLE' " +
            "AND c.table_schema NOT IN ('pg_catalog', 'information_schema') " +
            "ORDER BY (CASE WHEN c.table_name IN ('Customers', 'Customer') THEN 0 ELSE 1 END) LIMIT 1", conn);
        string? schema = null, table = null;
        // The first reader is closed by this block before the second command runs on the same
        // connection.
        await using (var r = await find.ExecuteReaderAsync(ct))
            if (await r.ReadAsync(ct)) { schema = r.GetString(0); table = r.GetString(1); }
        if (schema is null || table is null) return (null, null, false, false, false);

        var columns = new HashSet<string>();
        // Column names are matched exactly as stored, so the checks below are case-sensitive;
        // schema and table go in as parameters here.
        await using var cols = new NpgsqlCommand(
            "SELECT column_name FROM information_schema.columns WHERE table_schema = @s AND table_name = @t " +
            "AND column_name IN ('IsDefault', 'Name', 'LicenseLastChecked')", conn);
        cols.Parameters.AddWithValue("s", schema);
        cols.Parameters.AddWithValue("t", table);
        await using var crd = await cols.ExecuteReaderAsync(ct);
        while (await crd.ReadAsync(ct)) columns.Add(crd.GetString(0));

        return (schema, table, columns.Contains("IsDefault"), columns.Contains("Name"), columns.Contains("LicenseLastChecked"));
    }

    // Recent, regular-file, non-OneDrive-placeholder candidates from the
    // current user's Downloads folder, newest first. The scan runs on a
    // background thread so a slow/hung network drive can't stall startup.
    private static async Task<IReadOnlyList<(string Path, DateTime Time)>> FindDownloadsCandidatesAsync(CancellationToken ct)
    {
        try
        {
            // The scan runs on a thread-pool thread, and the token only stops it from starting;
            // once running, only the wait is bounded.
            var scan = Task.Run(FindDownloadsCandidates, ct);
            return await scan.WaitAsync(DownloadsScanTimeout, ct);
        }
        catch (TimeoutException)
        {
            Log.Warning("Scanning Downloads for license files timed out; skipping");
            return [];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Scanning Downloads for license files failed");
            return [];
        }
    }

    private static IReadOnlyList<(string Path, DateTime Time)> FindDownloadsCandidates()
    {
        var dir = GetDownloadsFolder();
        if (dir is null || !Directory.Exists(dir)) return [];

        // The Downloads folder may be redirected to a network share; every
        // file access there would be a network round trip, so skip it.
        if (new Uri(Path.GetFullPath(dir)).IsUnc)
        {
            Log.Debug("Downloads folder is a network path; not scanning it for license files");
            return [];
        }

        var info = new DirectoryInfo(dir);
        // Several patterns can return the same file, so results are de-duplicated
        // case-insensitively by full path. The file's time is the later of creation and last
        // write: a file created at 10:00 with a write time of 09:00 ranks as 10:00.
        return DownloadsPatterns
            .SelectMany(p => info.GetFiles(p))
            .DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .Where(f => (f.Attributes & (RecallOnOpen | RecallOnDataAccess)) == 0)
            .Where(f => f.Length > 0 && f.Length <= 16 * 1024)
            .Select(f => (f.FullName, Time: f.CreationTimeUtc > f.LastWriteTimeUtc ? f.CreationTimeUtc : f.LastWriteTimeUtc))
            .OrderByDescending(f => f.Time)
            .Take(MaxDownloadsCandidates)
            .ToList();
    }

    // Reads a file without trusting its size: never streams an unbounded file.
    private static string? TryReadBoundedText(string path)
    {
        const int cap = 16 * 1024;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // One byte larger than the cap, so a file longer than 16 KB fills the buffer to 16385
            // bytes and is rejected. A 1000-byte file stops at total 1000 when Read returns 0.
            var buffer = new byte[cap + 1];
            var total = 0;
            int n;
            while (total < buffer.Length && (n = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += n;
            if (total == 0 || total > cap) return null;
            // Trim does not remove U+FEFF, so a byte-order mark that decoding leaves as a
            // character is stripped separately.
            var text = Encoding.UTF8.GetString(buffer, 0, total).Trim().TrimStart('\uFEFF');
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read license file {Path}", path);
            return null;
        }
    }

    private static string? GetDownloadsFolder()
    {
        try
        {
            // A return of 0 means success and ptr holds a shell-allocated string, which is freed
            // in the finally block even if converting it throws.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var ptr) == 0)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(ptr);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "SHGetKnownFolderPath(Downloads) failed; using the profile default");
        }
        // Reached after an API failure, an exception or an empty path.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// Declares the shell32 call used by GetDownloadsFolder; the GUID is marshalled as a pointer to
    /// the struct, and the path comes back as a pointer that the caller must free.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        nint hToken,
        out nint ppszPath);

    // Writes to a temp file in the same directory and renames it into place, so
    // a concurrent reader never sees a half-written file. Nothing removes the
    // old file explicitly; a stale cache is harmless.
    private void WriteCacheAtomically(string blob)
    {
        try
        {
            string normalized;
            // Uses the same normalization as SameLicense, so the next run compares like with like;
            // when normalization fails, the trimmed text is written.
            try { normalized = LicenseValidator.NormalizeLicenseXml(blob); }
            catch { normalized = blob.Trim(); }

            Directory.CreateDirectory(AppHelper.AppDataDir);
            var tmp = LicensePath + ".tmp";
            File.WriteAllText(tmp, normalized);
            // Overwrite lets the rename replace an existing cache; errors are logged here and not
            // passed back to ResolveAsync.
            File.Move(tmp, LicensePath, overwrite: true);
            Log.Information("Updated the license.slic cache");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not update the license.slic cache");
        }
    }
}

/// <summary>
/// SeedBlob comes straight from the decision; CacheChanged is true when the effective blob differs
/// from the cache read at the start of ResolveAsync.
/// </summary>
public sealed record LicenseResolution(string? SeedBlob, bool CacheChanged);
