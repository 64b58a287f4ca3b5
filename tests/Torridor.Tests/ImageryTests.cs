/*
 * Runs the imagery endpoints end to end against the shared API host, using GeoTIFFs generated on
 * demand with the GDAL command-line tools. Each test signs in and uploads through Post, Upload or
 * Refused. Where the server converts in the background, the test waits with Settled, which polls
 * the list until the row leaves the in-progress statuses. Row and StoredFile read the database row
 * and its file path in their own service scopes, to check what the HTTP answers do not show. Two
 * tests build a second ApiFactory on the same connection string: one with GDAL switched off, one
 * to start the hosted worker afresh.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Imagery;
using Torridor.Business.Services;
using Torridor.Business.Services.Imagery;
using Torridor.DataEf;

namespace Torridor.Tests;

/// <summary>Imagery against the real Program with GDAL's gdal_translate, on GeoTIFFs made here.</summary>
[Collection("api")]
public class ImageryTests(ApiFactory api)
{
    /// <summary>
    /// Status values compared with the integer status in JSON responses and, after a cast, with the
    /// entity's Status.
    /// </summary>
    const int Active = 1, Deleted = 2, Failed = 5;
    /// <summary>
    /// One temporary directory per test run, named with eight hex characters of a new GUID so
    /// repeated runs do not share generated files; it is created when the class is first used and
    /// holds every file Gdal writes.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torridor-imagery-" + Guid.NewGuid().ToString("N")[..8])).FullName;
    /// <summary>
    /// A 1024 by 1024 raster filled with 7, georeferenced in EPSG:32633 from 500000 to 501024 east
    /// and 4000000 to 4001024 north, so each pixel is one metre: (501024 − 500000) / 1024 = 1. Lazy
    /// makes the file once, on first use.
    /// </summary>
    static readonly Lazy<string> Plain = new(() => Gdal("gdal_create", "plain.tif", "-outsize", "1024", "1024", "-burn", "7",
        "-a_srs", "EPSG:32633", "-a_ullr", "500000", "4001024", "501024", "4000000", "-co", "COMPRESS=DEFLATE"));
    /// <summary>
    /// A 256 by 256 raster whose CRS is given only as a PROJ string, so it carries no EPSG code;
    /// the upload is accepted and the conversion then fails.
    /// </summary>
    static readonly Lazy<string> NoEpsg = new(() => Gdal("gdal_create", "noepsg.tif", "-outsize", "256", "256", "-burn", "7",
        "-a_srs", "+proj=tmerc +lon_0=13 +ellps=GRS80 +units=m", "-a_ullr", "0", "256", "256", "0"));
    /// <summary>
    /// A Cloud Optimized GeoTIFF with 128-pixel tiles translated from Plain; reading Plain.Value
    /// here creates Plain first if it does not exist yet.
    /// </summary>
    static readonly Lazy<string> Cog = new(() => Gdal("gdal_translate", "cog.tif", "-of", "COG", "-co", "BLOCKSIZE=128", Plain.Value));

    [Fact]
    public async Task AGeoTiffIsConvertedToACogListedAndServedWithRangesAndTheHubIsTold()
    {
        var admin = await api.SignIn();
        // Fails early, before anything is uploaded, if the host does not report conversion support
        // and a 3.x GDAL.
        var gdal = (await admin.GetFromJsonAsync<JsonElement>("/api/system/info")).GetProperty("imagery");
        Assert.True(gdal.GetProperty("autoConvertSupported").GetBoolean());
        Assert.StartsWith("3.", gdal.GetProperty("gdalVersion").GetString());
        // The hub authenticates with the same bearer token the HTTP client sends, read from its
        // Authorization header.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(admin.BaseAddress!, "/hubs/edits"),
            o => o.AccessTokenProvider = () => Task.FromResult<string?>(admin.DefaultRequestHeaders.Authorization!.Parameter)).Build();
        // RunContinuationsAsynchronously keeps the test's await from resuming inside the SignalR
        // callback that calls TrySetResult.
        var told = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the Active status completes the wait; earlier status events are ignored, and
        // TrySetResult makes any repeat a no-op.
        hub.On<JsonElement>("ImageryStatusChanged", i => { if (i.GetProperty("status").GetInt32() == Active) told.TrySetResult(i); });
        // The handler is registered and ConnectCustomer has completed before the upload, so the
        // Active event cannot arrive before the test is listening.
        await hub.StartAsync();
        await hub.InvokeAsync("ConnectCustomer");

        var id = (await Upload(admin, File.ReadAllBytes(Plain.Value), "range.tif")).GetProperty("id").GetGuid();

        // The event must name this upload; the 60-second limit turns a lost event into a failure
        // instead of a hang.
        Assert.Equal(id, (await told.Task.WaitAsync(TimeSpan.FromSeconds(60))).GetProperty("id").GetGuid());
        var listed = await Settled(admin, id);
        Assert.Equal(Active, listed.GetProperty("status").GetInt32());
        Assert.True(listed.GetProperty("fileExists").GetBoolean());
        Assert.InRange(listed.GetProperty("uploadedAt").GetDateTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
        // The served body must be a valid COG that kept the source's EPSG code 32633.
        var served = await admin.GetAsync($"/api/imagery/serve/{id}");
        Assert.Equal("image/tiff", served.Content.Headers.ContentType!.MediaType);
        var cog = new MemoryStream(await served.Content.ReadAsByteArrayAsync());
        Assert.True((await new CogValidator().ValidateAsync(cog)).IsValid);
        Assert.Equal(32633, GeoTiffCrsInspector.Inspect(cog).EpsgCode);
        // A Range of 0 to 3 is inclusive, so the answer is 206 with exactly four bytes, the start
        // of the served file.
        var part = await admin.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/api/imagery/serve/{id}") { Headers = { Range = new RangeHeaderValue(0, 3) } });
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(new byte[] { 0x49, 0x49, 0x2A, 0 }, await part.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task UploadsThatAreNoTiffAreRefusedAndOneWithoutAnEpsgCodeFails()
    {
        var admin = await api.SignIn();
        // Five ASCII bytes under a .tif name: the extension passes, but the content fails the
        // header check.
        await Refused(admin, "hello"u8.ToArray(), "notes.tif", "header check failed");
        // A real GeoTIFF under a .png name is refused on its name alone.
        await Refused(admin, File.ReadAllBytes(Plain.Value), "range.png", "must be a GeoTIFF");

        // The PROJ-only raster passes the upload checks, so its failure shows only in the settled
        // row's status and failureReason.
        var id = (await Upload(admin, File.ReadAllBytes(NoEpsg.Value), "local.tif")).GetProperty("id").GetGuid();

        var failed = await Settled(admin, id);
        Assert.Equal(Failed, failed.GetProperty("status").GetInt32());
        Assert.Contains("no EPSG code", failed.GetProperty("failureReason").GetString());
    }

    [Fact]
    public async Task WithGdalOffACogIsTakenAsItIsAndOtherUploadsAreRefused()
    {
        using var off = new ApiFactory(api.ConnectionString);
        // Settings are filled in before SignIn, the first request made to this factory.
        off.Settings["Imagery:GdalEnabled"] = "false";
        off.Settings["Imagery:MaxFileSizeBytes"] = "100000";
        var admin = await off.SignIn();
        var gdal = (await admin.GetFromJsonAsync<JsonElement>("/api/system/info")).GetProperty("imagery");
        Assert.False(gdal.GetProperty("autoConvertSupported").GetBoolean());
        Assert.Contains("GdalEnabled = false", gdal.GetProperty("unavailabilityReason").GetString());

        // The upload response already carries Active; with GDAL off there is no background step to
        // wait for.
        var taken = await Upload(admin, File.ReadAllBytes(Cog.Value), "cog.tif");

        Assert.Equal(Active, taken.GetProperty("status").GetInt32());
        (await admin.GetAsync($"/api/imagery/serve/{taken.GetProperty("id").GetGuid()}")).EnsureSuccessStatusCode();
        // Plain is a valid GeoTIFF but not tiled, and without GDAL it cannot be converted, so it
        // is refused.
        await Refused(admin, File.ReadAllBytes(Plain.Value), "plain.tif", "strip-based");
        // 100001 zero bytes, one over the configured limit; the empty reason makes Contains pass
        // for any body, so only the 400 status is checked.
        await Refused(admin, new byte[100_001], "big.tif", "");
    }

    [Fact]
    public async Task DeletingImageryRemovesItsFileAndClearsTheProjectBasemapThatUsedIt()
    {
        var owner = await new ApiStartTests(api).AddUser(await api.SignIn(), "imageryowner",
            SystemRole.ProjectReader | SystemRole.ProjectWriter | SystemRole.ProjectAdmin);
        var id = (await Upload(owner, File.ReadAllBytes(Plain.Value), "range.tif")).GetProperty("id").GetGuid();
        await Settled(owner, id);
        // The project points its basemap at the imagery by carrying the imagery id in baseMapUrl.
        var project = await (await owner.PostAsJsonAsync("/api/myprojects/add", new
        {
            name = "Imagery range", description = "Range", srid = 32633, projectionDef = "+proj=utm +zone=33 +datum=WGS84 +units=m +no_defs",
            wktGeographicOriginPoint = "POINT(15 36)", basemap = new { basemapId = 99 }, baseMapUrl = id.ToString()
        })).Content.ReadFromJsonAsync<JsonElement>();
        var projectId = project.GetProperty("id").GetGuid();
        Assert.Equal(id.ToString(), project.GetProperty("baseMapUrl").GetString());
        // Sending the created project back to update is refused for want of a licence, so only the
        // deletion below can clear the basemap.
        var gated = await owner.PostAsJsonAsync("/api/myprojects/update", project);
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Contains("license is required", await gated.Content.ReadAsStringAsync());
        // Resolved while the file still exists, to show afterwards that deletion removed it.
        var file = StoredFile(id);
        Assert.True(File.Exists(file));

        (await owner.PostAsync($"/api/imagery/delete/{id}", null)).EnsureSuccessStatusCode();

        Assert.False(File.Exists(file));
        // The row is kept with status Deleted instead of being removed, yet it drops out of the
        // list and serving it gives 400.
        Assert.Equal(Deleted, (int)Row(id).Status);
        Assert.DoesNotContain((await owner.GetFromJsonAsync<List<JsonElement>>("/api/imagery/list"))!, i => i.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.GetAsync($"/api/imagery/serve/{id}")).StatusCode);
        // The project that referenced the imagery reads back with both basemap fields as JSON
        // null.
        var details = await owner.GetFromJsonAsync<JsonElement>($"/api/myprojects/{projectId}");
        Assert.Equal(JsonValueKind.Null, details.GetProperty("baseMapUrl").ValueKind);
        Assert.Equal(JsonValueKind.Null, details.GetProperty("basemap").ValueKind);
    }

    [Fact]
    public async Task AdministratorsListRenameAndDeleteACustomersImagery()
    {
        var admin = await api.SignIn();
        var reader = await new ApiStartTests(api).AddUser(admin, "imageryreader", SystemRole.ProjectReader);
        var id = (await Upload(admin, File.ReadAllBytes(Cog.Value), "north.tif")).GetProperty("id").GetGuid();
        await Settled(admin, id);
        // The upload response has no customer id, so it is read from the stored row.
        var customerId = Row(id).CustomerId;
        var listing = $"/api/imagery/admin/list/{customerId}";

        Assert.Contains((await admin.GetFromJsonAsync<List<JsonElement>>(listing))!, i => i.GetProperty("id").GetGuid() == id);
        // The new name is trimmed of surrounding spaces and stored as originalFileName.
        var renamed = await (await admin.PostAsJsonAsync($"/api/imagery/admin/rename/{id}", new { name = "  North range  " })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("North range", renamed.GetProperty("originalFileName").GetString());
        (await admin.PostAsync($"/api/imagery/admin/delete/{id}", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain((await admin.GetFromJsonAsync<List<JsonElement>>(listing))!, i => i.GetProperty("id").GetGuid() == id);
        // Row still finds the Deleted entry, which lets StoredFile resolve the path of a file that
        // is gone.
        Assert.False(File.Exists(StoredFile(id)));
        // A user with only ProjectReader is refused both administrator routes.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync(listing)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync($"/api/imagery/admin/rename/{id}", new { name = "x" })).StatusCode);
    }

    [Fact]
    public async Task AtStartTheWorkerConvertsPendingRowsAndFailsRowsLeftConverting()
    {
        Guid pending = Guid.NewGuid(), stuck = Guid.NewGuid();
        using (var scope = api.Services.CreateScope())
        {
            var db = api.Resolve<TorridorDbContext>(scope);
            // The seeded admin login supplies a real customer and user for the rows' foreign keys.
            var sa = (await db.Logins!.Include(l => l.UserAccount).FirstAsync(l => l.LoginData == ApiFactory.Admin)).UserAccount;
            // Adds a HostedImagery row with the given id and status, stored under the customer's
            // folder with an .upload.tif name.
            HostedImagery Add(Guid id, HostedImageryStatus status) => db.HostedImagery!.Add(new HostedImagery
            {
                Id = id, CustomerId = sa.CustomerId, UploadedByUserId = sa.Id, OriginalFileName = "restart.tif", Checksum = "",
                StoragePath = $"imagery/{sa.CustomerId}/{id}.upload.tif", FileSizeBytes = 1, UploadedAt = DateTime.UtcNow, Status = status
            }).Entity;
            // Only the Pending row gets a file, copied from Plain to the absolute path of its
            // StoragePath; the Converting row has none.
            var upload = api.Resolve<IFileStorage>(scope).GetAbsolutePath(Add(pending, HostedImageryStatus.Pending).StoragePath);
            Add(stuck, HostedImageryStatus.Converting);
            HostedImageryHelper.EnsureDirectory(upload);
            File.Copy(Plain.Value, upload);
            // Saving comes after the copy, so the rows never exist without the pending file in
            // place.
            await db.SaveChangesAsync();
        }

        // A second host on the same database runs the imagery worker's start-up pass over these
        // two rows.
        using var restarted = new ApiFactory(api.ConnectionString);
        var admin = await restarted.SignIn();

        Assert.Equal(Active, (await Settled(admin, pending)).GetProperty("status").GetInt32());
        var failed = await Settled(admin, stuck);
        Assert.Equal(Failed, failed.GetProperty("status").GetInt32());
        // The row left Converting is failed with this exact reason instead of being converted
        // again.
        Assert.Equal("Conversion interrupted by server restart.", failed.GetProperty("failureReason").GetString());
    }

    /// <summary>
    /// Runs a GDAL tool with the output path appended as its last argument and returns that path.
    /// Standard error is read to the end before WaitForExit, and a non-zero exit code fails the
    /// test with that text as the message.
    /// </summary>
    static string Gdal(string tool, string name, params string[] args)
    {
        var path = Path.Combine(Dir, name);
        var info = new ProcessStartInfo(tool) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args.Append(path)) info.ArgumentList.Add(a);
        using var run = Process.Start(info)!;
        var error = run.StandardError.ReadToEnd();
        run.WaitForExit();
        Assert.True(run.ExitCode == 0, error);
        return path;
    }

    static async Task<HttpResponseMessage> Post(HttpClient client, byte[] bytes, string name)
    {
        // The bytes go in a multipart field named file, under the given file name that the
        // extension check reads.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
        return await client.PostAsync("/api/imagery/upload", form);
    }

    static async Task<JsonElement> Upload(HttpClient client, byte[] bytes, string name)
    {
        var response = await Post(client, bytes, name);
        // A failed upload fails the test here, with the response body as the assertion message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    static async Task Refused(HttpClient client, byte[] bytes, string name, string reason)
    {
        var response = await Post(client, bytes, name);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The reason must appear in the response body; an empty reason matches any body.
        Assert.Contains(reason, await response.Content.ReadAsStringAsync());
    }

    /// <summary>The listed row once the worker is done with it (neither Pending nor Converting).</summary>
    static async Task<JsonElement> Settled(HttpClient client, Guid id)
    {
        // Lists every 200 ms and after 300 retries, about 60 seconds, returns the row even if
        // still in progress, so the caller's status assertion fails. Single throws if the id is
        // not in the list.
        for (var tries = 0; ; tries++)
        {
            var row = (await client.GetFromJsonAsync<List<JsonElement>>("/api/imagery/list"))!.Single(i => i.GetProperty("id").GetGuid() == id);
            if (row.GetProperty("status").GetInt32() is not (3 or 4) || tries == 300) return row;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Reads in its own scope without tracking, so each call sees the current database state,
    /// including rows with status Deleted.
    /// </summary>
    HostedImagery Row(Guid id)
    {
        using var scope = api.Services.CreateScope();
        return api.Resolve<TorridorDbContext>(scope).HostedImagery!.AsNoTracking().Single(i => i.Id == id);
    }

    /// <summary>
    /// Maps the row's relative StoragePath to an absolute path through IFileStorage; Row opens a
    /// separate scope for the lookup.
    /// </summary>
    string StoredFile(Guid id)
    {
        using var scope = api.Services.CreateScope();
        return api.Resolve<IFileStorage>(scope).GetAbsolutePath(Row(id).StoragePath);
    }
}
