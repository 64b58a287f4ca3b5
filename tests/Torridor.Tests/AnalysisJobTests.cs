/*
 * Runs end-to-end tests of the analysis features against the real API, a database created for the
 * test class, and an engine process started beside it. Each test makes a fresh signed-in user and
 * project, joins the project's SignalR hub, and either queues work over HTTP or performs inside a
 * service scope what an endpoint does after its authorisation. Progress arrives as hub events,
 * which tests poll until a wanted status appears, then read results back over HTTP. The `users`
 * counter, the shared fixture and the engine process are the only state shared between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using AutoMapper;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.Services.Analysis;
using Torridor.Business.Services.PlacementAnalysis;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DTO.PlacementAnalysis;
using NetTopologySuite.IO;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.Services;
using static Torridor.Business.DTO.Features.FeatureDetails;
using static Torridor.Business.DomainEntities.Facilities.FeatureFace;

namespace Torridor.Tests;

/// <summary>The Pufferfish stand-in (stubs/Pufferfish) as a child process on a free port.</summary>
public sealed class Engine : IDisposable
{
    /// <summary>
    /// Base address of the engine, ending in a slash so that paths such as "health" can be appended
    /// directly.
    /// </summary>
    public string Url { get; }
    /// <summary>
    /// Owned by this instance and ended only in Dispose.
    /// </summary>
    private readonly Process process;

    public Engine()
    {
        // Walks up from the test binaries until the folder holding the solution file is found; the
        // engine build output is located relative to it.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Torridor.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // Takes the build configuration from the test output path, so the engine is run from the
        // matching build. For example, ".../bin/Debug/net10.0/" becomes ".../bin/Debug/net10.0"
        // after TrimEnd, ".../bin/Debug" after GetDirectoryName, and "Debug" after GetFileName.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        // Asks the OS for a port so that parallel runs do not collide on a fixed number.
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        // Starts the engine dll through the dotnet host and passes the chosen port on the command
        // line.
        process = Process.Start("dotnet", [Path.Combine(root, "stubs/Pufferfish/bin", configuration, "net10.0/pufferfish.dll"), "--port", port.ToString()]);
        using var http = new HttpClient();
        // Polls the health endpoint every 100 ms for at most 100 tries, about 10 seconds, and then
        // returns whether or not the engine has answered.
        for (var i = 0; i < 100 && !Up(http); i++) Thread.Sleep(100);
    }

    /// <summary>
    /// Any exception, such as a refused connection while the process is still starting, counts as
    /// "not up" so that polling keeps going.
    /// </summary>
    private bool Up(HttpClient http) { try { return http.GetAsync(Url + "health").Result.IsSuccessStatusCode; } catch { return false; } }

    public static int FreePort()
    {
        // Port 0 makes the OS assign a free loopback port. The listener is stopped straight away,
        // so only the number is kept.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits after Kill so that the process has really exited before the fixture's teardown goes
    /// on.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(); }
}

/// <summary>The real Program on its own database, its engine URLs pointing at the stand-in.</summary>
public sealed class AnalysisFixture : IDisposable
{
    /// <summary>
    /// Started before the API is built, so its URL is known when the settings below are written.
    /// </summary>
    public Engine Engine { get; } = new();
    public ApiFactory Api { get; }

    public AnalysisFixture()
    {
        // Each fixture gets its own database, named with 12 hex characters of a new GUID, so runs
        // never share analysis rows.
        Api = new ApiFactory(ApiFactory.CreateDatabase("torridor_analysis_" + Guid.NewGuid().ToString("N")[..12]));
        // The analysis and dictionary endpoints both point at the same engine process.
        Api.Settings["AnalysisOptions:AnalysisUrl"] = Engine.Url;
        Api.Settings["AnalysisOptions:DictionaryUrl"] = Engine.Url;
    }

    public void Dispose() { Api.Dispose(); Engine.Dispose(); }
}

public class AnalysisJobTests(AnalysisFixture fx) : IClassFixture<AnalysisFixture>
{
    /// <summary>
    /// Not readonly: the engine-down test replaces it with a second factory, and NewUser and
    /// Project then use that one. xUnit builds a new class instance for each test, so the swap does
    /// not leak into other tests.
    /// </summary>
    private ApiFactory Api = fx.Api;
    /// <summary>
    /// Static, and raised with Interlocked, so that user names stay unique across every test in the
    /// class.
    /// </summary>
    private static int users;

    /// <summary>A new project writer/admin user, signed in, with its id from the issued token.</summary>
    private async Task<(HttpClient Client, Guid Id)> NewUser()
    {
        var admin = await Api.SignIn();
        // The user gets both ProjectUser and ProjectAdmin roles, combined as flags.
        var client = await new ApiStartTests(Api).AddUser(admin, $"analyst{Interlocked.Increment(ref users)}", SystemRole.ProjectUser | SystemRole.ProjectAdmin);
        // Takes the middle (payload) part of the bearer JWT and turns base64url into plain base64
        // by mapping '-' to '+' and '_' to '/'.
        var payload = client.DefaultRequestHeaders.Authorization!.Parameter!.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A 10-character payload gets (4 - 10 % 4) % 4 = 2 '=' signs,
        // while a 12-character one gets (4 - 0) % 4 = 0.
        var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
        return (client, Guid.Parse(claims.RootElement.GetProperty("userId").GetString()!));
    }

    /// <summary>A scope of the program's container whose current user is <paramref name="userId"/>,
    /// the way UserResolver reads it from the request (the userId claim AuthManager issues).</summary>
    private IServiceScope Behind(Guid userId)
    {
        var scope = Api.Services.CreateScope();
        // Sets the accessor's context by hand because no request is running. The non-null
        // authentication type makes the identity count as authenticated, and RequestServices lets
        // anything that resolves through the context reach this scope.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(Torridor.Api.Services.auth.AuthManager.userIdClaim, userId.ToString())], "TorridorAuth")),
            RequestServices = scope.ServiceProvider,
        };
        return scope;
    }

    /// <summary>A 20 m square facility at x, one DESR face (side <paramref name="side"/>, custom when not 0) with a
    /// 150 m PES search zone, and explosives given as (hazard division, neq).</summary>
    private static FeatureDetails Facility(string name, string cat, double x, int? side = 0, params (string Hd, string? Neq)[] explosives)
    {
        // The square spans x..x+20 on both axes, so facilities placed along x have edge gaps equal
        // to the difference in x minus 20. Facilities at 0 and 100, for example, are 80 m apart.
        var shape = new WKTReader().Read($"POLYGON(({x} 0,{x + 20} 0,{x + 20} 20,{x} 20,{x} 0))");
        return new FeatureDetails
        {
            Name = name, wkt = shape.AsText(),
            Cats = [new FeatureCatInfo { Cat = cat, Criteria = "DESR" }],
            Attributes = [], RelationsAsPes = [], RelationsAsEs = [],
            Explosives = explosives.Select(e => new FeatureExplosive
            {
                Criteria = "DESR", Name = e.Hd, DisplayName = e.Hd,
                Attributes = e.Neq == null ? [] : [new ExplosiveAttribute { Name = "neq", Value = e.Neq }],
            }).ToList(),
            Faces = [new FeatureFaceInfo
            {
                // A side of 0 gives a Default face and any other value a CustomSegment face. The
                // 1000 m crown and the 150 m search zones are buffers of the same square.
                Name = "Perimeter", Criteria = "DESR", Segment = side, FaceType = side == 0 ? FacilityFaceType.Default : FacilityFaceType.CustomSegment,
                FaceWkt = shape.Boundary.AsText(), CrownWkt = shape.Buffer(1000).AsText(), PesSearchZoneWkt = shape.Buffer(150).AsText(), EsSearchZoneWkt = shape.Buffer(150).AsText(),
            }],
        };
    }

    /// <summary>A project added over HTTP (no licence needed) whose facility layer and facilities
    /// are placed behind the licence gate, as LayerBo.Add does after its authorisation.</summary>
    private async Task<(Guid ProjectId, Dictionary<string, Guid> Ids)> Project(HttpClient client, Guid userId, params FeatureDetails[] facilities)
    {
        // The project itself goes through the HTTP endpoint with both DESR and AASTP criteria;
        // only the layer and features are written directly.
        var added = await client.PostAsJsonAsync("/api/myprojects/add", new
        {
            name = "Depot " + Guid.NewGuid().ToString("N")[..6], description = "analysis", srid = 32618,
            projectionDef = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs", wktGeographicOriginPoint = "POINT(-77 38)",
            criteria = new[] { new { criteria = "DESR", notes = "" }, new { criteria = "AASTP", notes = "" } },
        });
        Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync());
        // The new project's id is read from the "id" property of the JSON response.
        var projectId = (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        using var scope = Behind(userId);
        var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
        // The layer is saved first so that its id exists before the facilities are tied to it.
        var layer = repo.Add(new MapLayer { Id = Guid.NewGuid(), Name = "Facilities", HostProjectId = projectId, LayerType = MapLayerType.FacilityShapes, Visible = true });
        await repo.SaveChangesAsync();
        // Mutates the callers' FeatureDetails objects, setting LayerId on each one.
        foreach (var f in facilities) f.LayerId = layer.Id;
        // Materialised with ToList before SaveChangesAsync, so the returned entities are the ones
        // that get saved and their ids are the stored ones.
        var stored = scope.ServiceProvider.GetRequiredService<IFeatureEditService>().AddRange(facilities, projectId).ToList();
        await repo.SaveChangesAsync();
        // Keys the map by facility name, so names must be unique within one call; ToDictionary
        // throws on a duplicate.
        return (projectId, stored.ToDictionary(f => f.Name!, f => f.Id));
    }

    /// <summary>A SignalR client on /hubs/edits joined to the project, collecting (event, payload).</summary>
    private static async Task<HubConnection> Hub(HttpClient client, Guid projectId, List<(string Name, JsonElement Body)> events)
    {
        // The hub authenticates with the same bearer token as the HTTP client.
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(client.BaseAddress!, "/hubs/edits"), o => o.AccessTokenProvider = () => Task.FromResult<string?>(client.DefaultRequestHeaders.Authorization!.Parameter))
            .Build();
        // Handlers are registered before StartAsync so that no early progress event is missed. The
        // callbacks run off the test thread, so the shared list is locked both here and wherever
        // it is read.
        foreach (var name in new[] { "AnalysisProgress", "PlacementAnalysisProgress", "FeaturesDeanalyzed" })
            hub.On<JsonElement>(name, e => { lock (events) events.Add((name, e)); });
        await hub.StartAsync();
        // Joins the project's group; events for this project are only collected after this call.
        await hub.InvokeAsync("ConnectProject", projectId.ToString());
        return hub;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms for up to 300 tries, about 30 seconds. The final assert fails the
        // test if the condition never held.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>Waits for a hub event of the kind whose status is one of <paramref name="statuses"/>
    /// (AnalysisStatus: 2 Active, 3 Succeeded, 5 Canceled, 6 Canceling).</summary>
    private static Task Status(List<(string Name, JsonElement Body)> events, string kind, params int[] statuses) =>
        Until(() => { lock (events) return events.Any(e => e.Name == kind && statuses.Contains(e.Body.GetProperty("status").GetInt32())); });

    /// <summary>
    /// Posts an empty id list and returns the deserialised results for the project.
    /// </summary>
    private static async Task<AnalysisResults> Results(HttpClient client, Guid projectId) =>
        (await (await client.PostAsJsonAsync($"/api/analysis/results/{projectId}", Array.Empty<Guid>())).Content.ReadFromJsonAsync<AnalysisResults>())!;

    private static async Task<JsonElement> Analyze(HttpClient client, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await client.PostAsJsonAsync("/api/analysis/analyze", body);
        // On a status mismatch, the response body becomes the assertion message, which shows the
        // server's error.
        Assert.True(response.StatusCode == expected, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task AFullAnalysisStoresEngineResultsReportsProgressAndCountsViolations()
    {
        // Magazine A spans 0..20, B spans 60..80 and Office spans 100..120, giving gaps of 40 m
        // between A and B, 80 m from A to Office, and 20 m from B to Office.
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId,
            Facility("Magazine A", "AGM", 0, 0, ("HD1.1", "1000")),
            Facility("Magazine B", "AGM", 60, 0, ("HD1.1", "1000 lb")),
            Facility("Office", "IB", 100));
        var events = new List<(string, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);

        // The body carries only projectId, so no feature or criteria list is given and the server
        // picks what to analyse.
        var queued = await Analyze(client, new { projectId });
        // Three facilities are created but the queued response lists two features.
        Assert.Equal(2, queued.GetProperty("features").GetArrayLength());
        await Status(events, "AnalysisProgress", 3);

        // 1000 lb under DESR: IMD K11 -> 110 ft (33.5 m), IBD K40 -> 400 ft (121.9 m).
        var results = await Results(client, projectId);
        // Four req_dist rows, traced from the gaps: A→B, A→Office, B→A and B→Office.
        var required = results.PesEsCalculationResults!.Where(r => r.ResultName == "req_dist").ToList();
        Assert.Equal(4, required.Count);
        // Against Office the gaps of 80 m and 20 m are under the 121.9 m IBD, so those rows are
        // violations. Between magazines the 40 m gap exceeds the 33.5 m IMD, so those rows are
        // not.
        Assert.All(required, r => Assert.Equal(r.EsId == ids["Office"], r.IsViolation));
        Assert.Equal("400", required.Single(r => r.PesId == ids["Magazine B"] && r.EsId == ids["Office"]).ResultValue);
        // The actual distance is the 20 m edge gap between B (ending at 80) and Office (starting
        // at 100).
        Assert.Equal(20f, required.Single(r => r.PesId == ids["Magazine B"] && r.EsId == ids["Office"]).ActualDistance);
        Assert.Equal(8, results.PlanningCalculationResults!.Count());
        Assert.Empty(results.AnalysisErrors!);
        // Besides the final Succeeded event, at least one Active event must have reported
        // completed analyses above zero, which shows progress was pushed mid-run.
        lock (events) Assert.Contains(events, e => e.Item2.GetProperty("status").GetInt32() == 2 && e.Item2.GetProperty("completedAnalyses").GetInt32() > 0);

        var dash = await client.GetFromJsonAsync<JsonElement>($"/api/myprojects/{projectId}/dash");
        // The dashboard's DESR violation count matches the two Office rows found above.
        Assert.Equal(2, dash.GetProperty("violations").EnumerateArray().Single(v => v.GetProperty("criteriaName").GetString() == "DESR").GetProperty("violations").GetInt32());

        // One violating PES-ES row and one planning row are sent together, so both text lists are
        // checked in a single request.
        var pesEs = required.First(r => r.IsViolation);
        var planning = results.PlanningCalculationResults!.First();
        var text = await (await client.PostAsJsonAsync("/api/analysis/results/text", new { projectId, pesEsAnalysisIds = new[] { pesEs.Id }, planningAnalysisIds = new[] { planning.Id } }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("violation", text.GetProperty("pesEsAnalysisTexts")[0].GetProperty("analysisPath").ToString());
        Assert.Equal(planning.Id, text.GetProperty("planningAnalysisTexts")[0].GetProperty("id").GetInt32());

        // The 400 ft IBD for 1000 lb, converted at 0.3048 m per foot: 400 × 0.3048 = 121.92 m.
        Assert.Equal(121.92f, await client.GetFromJsonAsync<float>("/api/analysis/DESR/searchdistance/1000"));
        var dictionary = await client.GetFromJsonAsync<string[]>("/api/analysis/dictionary");
        Assert.Contains(dictionary!, d => d.Contains("\"id\":\"AASTP\""));
    }

    /// <summary>What AnalysisBusinessObject.Analyze does after its authorisation: the batch row,
    /// then the queue. Returns the batch id.</summary>
    private async Task<int> Submit(Guid userId, Guid projectId, IEnumerable<Guid> featureIds, bool spatialOnly, params string[] criteria)
    {
        using var scope = Behind(userId);
        var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
        // The set starts Pending, with one AnalysisFeature row per id and one AnalysisCriteria row
        // per criteria name.
        var set = repo.Add(new AnalysisSet
        {
            Status = AnalysisSet.AnalysisStatus.Pending, HostProjectId = projectId, RequestDate = DateTime.UtcNow, SpatialOnly = spatialOnly,
            Features = featureIds.Select(f => new AnalysisFeature { FeatureId = f }).ToList(),
            Criteria = criteria.Select(c => new AnalysisCriteria { Criteria = c }).ToList(),
        });
        await repo.SaveChangesAsync();
        // Mapped only after the save, so the progress object carries the batch id the database
        // generated.
        var progress = scope.ServiceProvider.GetRequiredService<IMapper>().Map<AnalysisProgress>(set);
        scope.ServiceProvider.GetRequiredService<AnalysisQueue>().AddAnalysis(progress);
        // The queue takes the mapped progress object, and the same batch id is what later
        // GetAnalysis calls look up.
        return progress.BatchId;
    }

    [Fact]
    public async Task ASecondAnalyzeWhileOneRunsAnswers409AndCancelEndsTheRun()
    {
        var (client, userId) = await NewUser();
        var (projectId, _) = await Project(client, userId, Facility("Magazine", "AGM", 0, 0, ("HD1.1", "500")), Facility("Office", "IB", 100));
        var events = new List<(string, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);
        // Holding the project's results lock exclusively (as a clear does) keeps the run waiting.
        await using var db = new NpgsqlConnection(Api.ConnectionString);
        // A separate connection holds the lock, so it stays held no matter what the API's own
        // connections do.
        await db.OpenAsync();
        async Task Advisory(string function)
        {
            // Calls the named PostgreSQL advisory-lock function with the fixed key 408 and
            // hashtext of the project id, binding the id as a parameter.
            await using var command = new NpgsqlCommand($"select {function}(408, hashtext(@project))", db);
            command.Parameters.AddWithValue("project", projectId.ToString());
            await command.ExecuteNonQueryAsync();
        }
        // Must be taken before Analyze so that the run blocks as soon as it needs the lock.
        await Advisory("pg_advisory_lock");

        var batch = (await Analyze(client, new { projectId })).GetProperty("batchId").GetInt32();
        // Waits for Active so the second request certainly arrives while the first run is still in
        // progress.
        await Status(events, "AnalysisProgress", 2);
        // A project with a run in progress refuses a new analyze with 409 Conflict.
        await Analyze(client, new { projectId }, HttpStatusCode.Conflict);
        using (var scope = Behind(userId)) // what Cancel does after its authorisation
            scope.ServiceProvider.GetRequiredService<AnalysisQueue>().GetAnalysis(batch).Status = AnalysisSet.AnalysisStatus.Canceling;
        // Released only after the status is set to Canceling, so the worker resumes and then sees
        // the cancel.
        await Advisory("pg_advisory_unlock");

        // Waits for the run to report Canceled, status 5.
        await Status(events, "AnalysisProgress", 5);
        // Once the canceled run has ended, the project accepts a new analyze again.
        await Analyze(client, new { projectId });
    }

    [Fact]
    public async Task RulesPairingByDistanceNonPesTypesSidesDqResultsAndEngineErrors()
    {
        // Gaps from Magazine (0..20): Office 80 m and Support 40 m, both inside the 150 m zone;
        // Far office 380 m, outside it. Odd sits at 300..320 with side 5.
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId,
            Facility("Magazine", "AGM", 0, 0, ("HD1.1", "1000"), ("HD1.2", null)),
            Facility("Office", "IB", 100),
            Facility("Far office", "IB", 400),
            Facility("Support", "NEB", -60, 0, ("HD1.1", "100")),
            Facility("Odd", "AGM", 300, 5, ("HD1.1", "10")));
        var events = new List<(string, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);

        await Analyze(client, new { projectId });
        await Status(events, "AnalysisProgress", 3);
        var results = await Results(client, projectId);

        // Only ES faces inside the PES search zone (150 m) are paired; a non-PES type pairs as ES only.
        Assert.Equal(new[] { ids["Office"], ids["Support"] }.Order(), results.Encumberances!.Select(e => e.EsId).Order());
        Assert.All(results.Encumberances!, e => Assert.Equal(ids["Magazine"], e.PesId));
        var errors = results.AnalysisErrors!.ToList();
        // Support is an NEB holding explosives, yet it yields an error row instead of a PES
        // analysis.
        Assert.Contains(errors, e => e.PesId == ids["Support"] && e.Error!.StartsWith("PES analysis skipped"));
        // Saving drops a side the type's scheme lacks (FeatureEditService); the face is then reported, not analyzed.
        Assert.Contains(errors, e => e.PesId == ids["Odd"] && e.Error!.StartsWith("Face 'Perimeter' was not analyzed"));
        // HD1.2 carries no weight: the engine answers no value, recorded as an error, not a result.
        Assert.Contains(errors, e => e.PesId == ids["Magazine"] && e.Error!.StartsWith("Unexpected QD Engine Result") && e.Error.Contains("no explosive weight"));
        Assert.DoesNotContain(results.PesEsCalculationResults!, r => r.Explosive == "HD1.2");
        // "dq" results are kept for PES-ES pairs and dropped from planning.
        Assert.Contains(results.PesEsCalculationResults!, r => r.ResultName == "max_neq_dq");
        Assert.All(results.PlanningCalculationResults!, r => Assert.Equal("req_dist", r.ResultName));
    }

    [Fact]
    public async Task GatedAnalysisWritesAnswer403WithoutALicence()
    {
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId, Facility("Magazine", "AGM", 0, 0, ("HD1.1", "1000")));
        var refused = new[]
        {
            await client.PostAsJsonAsync($"/api/analysis/update/{projectId}", new { }),
            await client.PostAsJsonAsync($"/api/analysis/clear/{projectId}", new[] { ids["Magazine"] }),
            await client.PostAsync($"/api/analysis/clear/{projectId}", null), // the whole project
            await client.PostAsJsonAsync("/api/analysis/analyze", new { projectId, spatialOnly = true }),
            await client.PostAsJsonAsync($"/api/placement-analysis/{projectId}", new { name = "Option" }),
        };
        foreach (var response in refused)
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("license", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task UpdateClearSpatialOnlyAndCriteriaSubsetWorkBehindTheGate()
    {
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId, Facility("Magazine", "AGM", 0, 0, ("HD1.1", "1000")), Facility("Office", "IB", 100));
        var events = new List<(string Name, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);
        await Analyze(client, new { projectId });
        await Status(events, "AnalysisProgress", 3);

        // Update: what UpdateResults does after its authorisation.
        var row = (await Results(client, projectId)).PesEsCalculationResults!.First();
        // Two fields are changed on a row read back over HTTP and then written through the results
        // service.
        row.Selected = true;
        row.DimensionText = "121.9 m";
        using (var scope = Behind(userId))
        {
            var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
            using var trans = repo.BeginTransaction("update-analysis-results");
            // The service runs inside an explicitly opened and committed transaction and reports
            // one applied row.
            Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<IAnalysisResultsService>().ApplyCalculationResults([row], "PesEsCalculationResults", projectId));
            await trans.CommitAsync();
        }
        var updated = (await Results(client, projectId)).PesEsCalculationResults!.Single(r => r.Id == row.Id);
        Assert.True(updated.Selected);
        Assert.Equal("121.9 m", updated.DimensionText);

        // Spatial only: encumberances are rebuilt, the QD results are not.
        lock (events) events.Clear();
        // Both criteria are kept and spatialOnly is true, so this run differs from the earlier one
        // only in the spatial flag.
        await Submit(userId, projectId, [ids["Magazine"]], true, "DESR", "AASTP");
        await Status(events, "AnalysisProgress", 3);
        var spatial = await Results(client, projectId);
        // The single encumberance is Magazine against Office, the only ES within 150 m.
        Assert.Single(spatial.Encumberances!);
        Assert.Empty(spatial.PesEsCalculationResults!);
        Assert.Empty(spatial.PlanningCalculationResults!);

        // Clear: what ClearResults does after its authorisation.
        using (var scope = Behind(userId))
        {
            var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
            using var trans = repo.BeginTransaction("clear-analysis-results");
            // A project with results must report more than zero cleared items.
            Assert.True(await scope.ServiceProvider.GetRequiredService<IAnalysisResultsService>().ClearProjectResults(projectId) > 0);
            await trans.CommitAsync();
        }
        Assert.Empty((await Results(client, projectId)).Encumberances!);

        // A criteria subset analyses only those criteria: AASTP alone finds no DESR faces.
        lock (events) events.Clear();
        // The results were cleared just before, so any encumberance seen after this run would have
        // come from the AASTP run.
        await Submit(userId, projectId, [ids["Magazine"]], false, "AASTP");
        await Status(events, "AnalysisProgress", 3);
        var subset = await Results(client, projectId);
        Assert.Empty(subset.Encumberances!);
        Assert.Empty(subset.PlanningCalculationResults!);
        lock (events) events.Clear();
        await Submit(userId, projectId, [ids["Magazine"]], false, "DESR");
        await Status(events, "AnalysisProgress", 3);
        Assert.NotEmpty((await Results(client, projectId)).PlanningCalculationResults!);
    }

    [Fact]
    public async Task WithTheEngineDownTheApiStartsAndAnalyzeEndsWithErrorRows()
    {
        // A second API on the same database whose engine URLs point at a port nothing listens on.
        // The API must still start.
        using var down = new ApiFactory(Api.ConnectionString);
        // The chained assignment gives both settings the same dead URL.
        down.Settings["AnalysisOptions:AnalysisUrl"] = down.Settings["AnalysisOptions:DictionaryUrl"] = $"http://127.0.0.1:{Engine.FreePort()}/";
        // NewUser and Project below now run against this factory.
        Api = down;
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId, Facility("Magazine", "AGM", 0, 0, ("HD1.1", "1000")), Facility("Office", "IB", 100));
        var events = new List<(string, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);

        await Analyze(client, new { projectId });
        await Status(events, "AnalysisProgress", 3);
        var results = await Results(client, projectId);
        // The failed engine call is stored as an error row on the PES instead of failing the whole
        // run.
        Assert.Contains(results.AnalysisErrors!, e => e.PesId == ids["Magazine"] && e.Error!.StartsWith("Unable to complete process 'QD Analysis.PesEs Analysis'"));
        Assert.Empty(results.PesEsCalculationResults!);
    }

    [Fact]
    public async Task PlacementAnalysisBuildsRelationshipsRunsInBatchesToTheEngineAndIsReadOverHttp()
    {
        var (client, userId) = await NewUser();
        var (projectId, ids) = await Project(client, userId, Facility("Magazine", "AGM", 0, 0, ("HD1.1", "1000")), Facility("Office", "IB", 100));
        var events = new List<(string, JsonElement)>();
        await using var hub = await Hub(client, projectId, events);
        // Marked stale before any results exist.
        var set = new PlacementAnalysisSet { Name = "Option 1", HostProjectId = projectId, RequestDate = DateTime.UtcNow, IsStale = true };
        using (var scope = Behind(userId))
        {
            // What Create and Update store after their authorisation: the set and its placement
            // feature (an AGM with 500 lb of HD1.1), both on one operating line with Magazine.
            var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
            var line = repo.Add(new OperatingLine { Id = Guid.NewGuid(), ProjectId = projectId, Name = "Line 1", Priority = 1 });
            // A cell from the line to itself with the value "related", for DESR.
            repo.Add(new OperatingLineCell { Id = Guid.NewGuid(), FromOperatingLineId = line.Id, ToOperatingLineId = line.Id, Criteria = "DESR", Value = "related" });
            repo.Add(new FeatureOperatingLine { Id = Guid.NewGuid(), FeatureId = ids["Magazine"], OperatingLineId = line.Id, ProjectId = projectId });
            // The set is saved first so that its generated id exists for the placement feature's
            // PlacementAnalysisSetId.
            repo.Add(set);
            await repo.SaveChangesAsync();
            var placement = repo.Add(new PlacementFeature
            {
                Id = Guid.NewGuid(), PlacementAnalysisSetId = set.Id, Name = "Option 1",
                Cats = [new PlacementFeatureCat { Id = Guid.NewGuid(), Cat = "AGM", Criteria = "DESR" }],
                Explosives = [new PlacementSitedExplosive { Id = Guid.NewGuid(), Criteria = "DESR", Name = "HD1.1", DisplayName = "HD1.1",
                    Attributes = [new PlacementExplosiveAttribute { Id = Guid.NewGuid(), Name = "neq", Value = "500" }] }],
                Faces = [new PlacementFeatureFace { Id = Guid.NewGuid(), Name = "Perimeter", Criteria = "DESR", Segment = 0 }],
                OperatingLineAssignments = [new PlacementFeatureOperatingLine { Id = Guid.NewGuid(), ProjectId = projectId, OperatingLineId = line.Id }],
            });
            await repo.SaveChangesAsync();
            // The reverse link is set only after the placement is saved, which takes a second
            // save. Saving both links at once would need ids that do not exist yet.
            set.PlacementFeatureId = placement.Id;
            await repo.SaveChangesAsync();

            // Build relationships and Run after their authorisation: the resolver, then the queue.
            Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<IPlacementRelationshipResolver>().ResolveAsync(set.Id));
            // The set is mapped to a progress object and queued the same way Submit queues a
            // batch.
            scope.ServiceProvider.GetRequiredService<PlacementAnalysisQueue>().AddAnalysis(scope.ServiceProvider.GetRequiredService<IMapper>().Map<PlacementAnalysisProgress>(set));
        }
        await Status(events, "PlacementAnalysisProgress", 3);

        Assert.Contains((await client.GetFromJsonAsync<List<PlacementAnalysisInfo>>($"/api/placement-analysis/list/{projectId}"))!, i => i.Id == set.Id);
        Assert.Equal(AnalysisSet.AnalysisStatus.Succeeded, (await client.GetFromJsonAsync<PlacementAnalysisInfo>($"/api/placement-analysis/{set.Id}"))!.Status);
        var feature = await client.GetFromJsonAsync<PlacementFeatureInfo>($"/api/placement-analysis/{set.Id}/feature");
        Assert.All(feature!.Relationships!, r => Assert.Equal("related", r.Value));
        var results = (await client.GetFromJsonAsync<PlacementResults>($"/api/placement-analysis/{set.Id}/results"))!.CalculationResults!;
        // Forward: the placement against both facilities' faces; reverse: Magazine's explosive against the placement.
        // The engine's "dq" results are dropped.
        Assert.Equal(3, results.Count);
        Assert.All(results, r => Assert.Equal("req_dist", r.Name));
        Assert.Equal("317.48", results.Single(r => r.OpposingFeatureId == ids["Office"]).Value); // 40 x 500^(1/3) ft
        // The reverse row uses Magazine's 1000 lb at IMD K11: 11 × 1000^(1/3) = 11 × 10 = 110 ft.
        Assert.Equal("110", results.Single(r => r.Direction == PlacementCalculationDirection.Reverse).Value);
        var details = await client.GetFromJsonAsync<PlacementCalculationDetails>($"/api/placement-analysis/{set.Id}/calculations/{results[0].Id}/details");
        Assert.NotEmpty(details!.AnalysisPath!);

        using (var scope = Behind(userId))
        {
            // Cancel after its authorisation flips the queued run; the worker ends it Canceled.
            lock (events) events.Clear();
            var queue = scope.ServiceProvider.GetRequiredService<PlacementAnalysisQueue>();
            var run = scope.ServiceProvider.GetRequiredService<IMapper>().Map<PlacementAnalysisProgress>(set);
            // A new run is queued for the same set and found again by the set's id.
            queue.AddAnalysis(run);
            // Set to Canceling right after queueing, before any result is awaited.
            queue.GetAnalysis(set.Id).Status = AnalysisSet.AnalysisStatus.Canceling;
            await Status(events, "PlacementAnalysisProgress", 5);

            // Delete after its authorisation.
            var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
            // Deleted through the repository; the list endpoint is then checked for the set's
            // absence.
            repo.Delete(repo.Get<PlacementAnalysisSet>().Single(s => s.Id == set.Id));
            await repo.SaveChangesAsync();
        }
        Assert.DoesNotContain((await client.GetFromJsonAsync<List<PlacementAnalysisInfo>>($"/api/placement-analysis/list/{projectId}"))!, i => i.Id == set.Id);
    }
}
