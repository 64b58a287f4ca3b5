using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Npgsql;
using Torridor.Launcher.Services;
using static Torridor.Launcher.Tests.TestSupport;

namespace Torridor.Launcher.Tests;

/// <summary>
/// The launcher's jobs through its own classes, with the real PostgreSQL binaries, the
/// Pufferfish stand-in and the built API laid out in a base folder as the install has them.
/// </summary>
public class LauncherJobTests
{
    [Fact]
    public async Task PostgresService_InitialisesStartsWithPostgisAndStopsOnDispose()
    {
        using var home = new TempHome();
        LayOutPostgres(home.Dir);
        // Each service gets a port the OS found free a moment ago, so tests do not depend on
        // PostgreSQL's default port being open.
        var postgres = new PostgresService(home.Dir, FreePort().ToString(), PostgresDataDir(home.Dir));
        // The block form is used rather than a declaration so that IsRunning and the health check
        // can still be read after DisposeAsync has run at the closing brace.
        await using (postgres)
        {
            await postgres.StartAsync();
            await postgres.WaitForReadyAsync();

            Assert.True(postgres.IsRunning);
            Assert.True(await postgres.CheckHealthAsync());
            await using var conn = new NpgsqlConnection(postgres.GetConnectionString("siterdb"));
            await conn.OpenAsync();
            await using var postgis = new NpgsqlCommand("SELECT PostGIS_Version()", conn);
            Assert.NotNull(await postgis.ExecuteScalarAsync());
        }

        // DisposeAsync must leave the server stopped and no longer answering.
        Assert.False(postgres.IsRunning);
        Assert.False(await postgres.CheckHealthAsync());
    }

    [Fact]
    public async Task LicenseService_WithNoKeyKeepsTheDatabaseLicenseAndSeedsNoFile()
    {
        using var home = new TempHome();
        LayOutPostgres(home.Dir);
        Directory.CreateDirectory(Path.Combine(home.Dir, "Torridor.Api"));
        // An empty PublicKey gives the service no key, so it cannot check any licence file's
        // signature.
        File.WriteAllText(Path.Combine(home.Dir, "Torridor.Api", "appsettings.json"),
            new JsonObject { ["Licensing"] = new JsonObject { ["PublicKey"] = "" } }.ToJsonString());

        // Forged licences: a made-up signature, all newer than the database's.
        static string Forged(int years) =>
            $"<License><Id>{Guid.NewGuid()}</Id><Type>Standard</Type><Expiration>{DateTime.UtcNow.AddYears(years):o}</Expiration>" +
            "<Customer><Name>Acme</Name><Email>a@example.com</Email></Customer><Signature>bWFkZS11cA==</Signature></License>";
        // The database licence runs one year and the files run two and three, so either file would
        // win on expiry if it were accepted.
        var databaseLicense = Forged(1);
        File.WriteAllText(Path.Combine(home.Downloads, "license-forged.lic"), Forged(2));
        // The .slic file holds the licence as base64 of its UTF-8 text, and the .lic files hold
        // plain text.
        File.WriteAllText(Path.Combine(home.Downloads, "torridor-license-forged.slic"),
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Forged(3))));
        File.WriteAllText(Path.Combine(home.Downloads, "torridor-license-garbage.lic"), "not a licence");

        await using var postgres = new PostgresService(home.Dir, FreePort().ToString(), PostgresDataDir(home.Dir));
        await postgres.StartAsync();
        await postgres.WaitForReadyAsync();
        await using (var conn = new NpgsqlConnection(postgres.GetConnectionString("siterdb")))
        {
            await conn.OpenAsync();
            // The API has not run against this database, so the test makes the Customers table
            // itself: one default row holding the database licence, last checked a day ago.
            await using var setup = new NpgsqlCommand(
                "CREATE TABLE \"Customers\" (\"Id\" uuid PRIMARY KEY, \"Name\" text NOT NULL, \"IsDefault\" boolean NOT NULL, " +
                "\"LicenseData\" text, \"LicenseLastChecked\" timestamptz); " +
                "INSERT INTO \"Customers\" VALUES (gen_random_uuid(), 'System', TRUE, @license, now() - interval '1 day')", conn);
            setup.Parameters.AddWithValue("license", databaseLicense);
            await setup.ExecuteNonQueryAsync();
        }

        var service = new LicenseService(home.Dir);
        // Capturing starts here, so the counts below see only the first ResolveAsync and none of
        // PostgreSQL's start-up messages.
        using var logs = new LogCapture();
        var resolution = await service.ResolveAsync(postgres, CancellationToken.None);

        Assert.Equal(1, logs.Count(m => m.StartsWith("No licensing public key found")));
        // Without a key, none of the four files is reported on, whether it is valid or not.
        Assert.Equal(0, logs.Count(m => m.StartsWith("License file ")));
        Assert.Equal(1, logs.Count(m => m.Contains("no licensing public key; cannot validate files, not seeding")));
        Assert.Null(resolution.SeedBlob);
        // The first run writes the cache from the database licence, and the cached blob must match
        // it exactly.
        Assert.True(resolution.CacheChanged);
        Assert.Equal(databaseLicense, service.TryReadLicenseBlob());

        // The cache it keeps is not written again on the next start.
        Assert.False((await service.ResolveAsync(postgres, CancellationToken.None)).CacheChanged);
    }

    [Fact]
    public async Task UpdateGateway_CookiesReachTheDownloaderWhichAuthorisesAgainOn401()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Counts the authorisations. The cookie values carry this count, so a stale pair can be
        // told from the latest one.
        var issued = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                var response = context.Response;
                // Authorisation needs the lowercase hex SHA-256 of the exact body in
                // x-amz-content-sha256 and the stable channel in the body; anything else is
                // answered 403.
                if (request.Url!.AbsolutePath == "/api/authorize")
                {
                    var body = await new StreamReader(request.InputStream).ReadToEndAsync();
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
                    if (request.Headers["x-amz-content-sha256"] == hash && body.Contains("\"channel\":\"stable\""))
                    {
                        issued++;
                        response.Headers.Add("Set-Cookie", $"CloudFront-Policy=p{issued}; Path=/; Secure; HttpOnly");
                        response.Headers.Add("Set-Cookie", $"CloudFront-Signature=s{issued}; Path=/");
                        // An unrelated cookie: the header built from these must keep only the two
                        // CloudFront ones.
                        response.Headers.Add("Set-Cookie", "tracking=1; Path=/");
                    }
                    else response.StatusCode = 403;
                }
                else if (request.Headers["Cookie"] == $"CloudFront-Policy=p{issued}; CloudFront-Signature=s{issued}")
                    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("feed"));
                else
                    response.StatusCode = 401;
                // Closing sends the response; without it the client would wait for ever.
                response.Close();
            }
        });

        var gateway = new LicenseGatewayClient($"http://127.0.0.1:{port}/releases/stable");
        Func<CancellationToken, Task<string?>> authorize = ct => gateway.AuthorizeForCookieHeaderAsync("<License />", ct);
        // The first authorisation issues p1/s1, and the tracking cookie is dropped.
        Assert.Equal("CloudFront-Policy=p1; CloudFront-Signature=s1", await authorize(CancellationToken.None));

        // The cookies have gone stale: refused, authorised again once, and the new ones kept.
        var downloader = new AuthenticatedFileDownloader("CloudFront-Policy=p1; CloudFront-Signature=s0", authorize);
        var feedUrl = $"http://127.0.0.1:{port}/releases/stable/releases.win.json";
        // 401, one more authorisation (p2/s2), then a retry with the new pair.
        Assert.Equal("feed", await downloader.DownloadString(feedUrl));
        // This must reuse the kept p2/s2; if the pair were not kept, issued would reach 3.
        Assert.Equal("feed", await downloader.DownloadString(feedUrl));
        // One authorisation above plus exactly one after the 401.
        Assert.Equal(2, issued);
    }

    [Fact]
    public void UpdatePreferences_SkippedVersionIsRememberedUntilAnotherIsSkipped()
    {
        using var home = new TempHome();

        // Skipped as "Beta" and looked up as "beta", so the comparison ignores case.
        UpdatePreferences.SkipVersion("2.1.0-Beta");

        // TempHome clears XDG_DATA_HOME, so the preferences fall under HOME/.local/share.
        Assert.True(File.Exists(Path.Combine(home.Dir, ".local", "share", "Torridor", "update-preferences.json")));
        Assert.True(UpdatePreferences.IsVersionSkipped("2.1.0-beta"));
        Assert.False(UpdatePreferences.IsVersionSkipped("2.2.0"));
        // Only one version is remembered: skipping another replaces the earlier one.
        UpdatePreferences.SkipVersion("2.2.0");
        Assert.False(UpdatePreferences.IsVersionSkipped("2.1.0-beta"));
    }

    [Fact]
    public async Task PufferfishService_StartsTheEngineFromTheBaseFolderAndChecksItsHealth()
    {
        // Builds the project first when its output is not there yet.
        var engine = Built("stubs/Pufferfish", "pufferfish");
        using var home = new TempHome();
        // The service finds the engine in the Pufferfish folder of the base folder; a link is
        // enough for that.
        Directory.CreateSymbolicLink(Path.Combine(home.Dir, "Pufferfish"), engine);
        await using var pufferfish = new PufferfishService(home.Dir, FreePort().ToString());
        await pufferfish.StartAsync();
        await pufferfish.WaitForReadyAsync();
        Assert.True(await pufferfish.CheckHealthAsync());

        // Stopping explicitly, not by dispose, must also leave it stopped and unhealthy.
        await pufferfish.StopAsync();
        Assert.False(pufferfish.IsRunning);
        Assert.False(await pufferfish.CheckHealthAsync());
    }

    [Fact]
    public async Task TorridorServerService_StartsTheApiOnTheLaunchersDatabaseWithTheEngineAddress()
    {
        var engine = Built("stubs/Pufferfish", "pufferfish");
        var builtApi = Built("003_TorridorApi", "Torridor.Api");
        using var home = new TempHome();
        LayOutPostgres(home.Dir);
        Directory.CreateSymbolicLink(Path.Combine(home.Dir, "Pufferfish"), engine);
        CopyDirectory(builtApi, Path.Combine(home.Dir, "Torridor.Api"));
        using var logs = new LogCapture();

        await using var postgres = new PostgresService(home.Dir, FreePort().ToString(), PostgresDataDir(home.Dir));
        await postgres.StartAsync();
        await postgres.WaitForReadyAsync();
        var enginePort = FreePort().ToString();
        await using var pufferfish = new PufferfishService(home.Dir, enginePort);
        await pufferfish.StartAsync();
        await pufferfish.WaitForReadyAsync();
        var database = postgres.GetConnectionString("siterdb");
        // The API gets the launcher's database and the engine's port, not an address of its own
        // choosing.
        await using var api = new TorridorServerService(home.Dir, $"http://127.0.0.1:{FreePort()}", enginePort, database);
        await api.StartAsync();
        await api.WaitForReadyAsync();

        Assert.True(await api.CheckHealthAsync());
        // The engine address is built from the port given to the service, at localhost, and is
        // logged exactly once.
        Assert.Equal(1, logs.Count(m => m.Contains($"Analysis Engine at http://localhost:{enginePort}/ supports")));
        // The API migrated the launcher's database and made its default customer there.
        await using var conn = new NpgsqlConnection(database);
        await conn.OpenAsync();
        // The Customers table exists only because the API migrated this database itself, and the
        // API made exactly one default customer.
        await using var customers = new NpgsqlCommand("SELECT count(*) FROM \"Customers\" WHERE \"IsDefault\"", conn);
        Assert.Equal(1L, await customers.ExecuteScalarAsync());
    }
}
