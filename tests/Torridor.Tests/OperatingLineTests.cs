/*
 * Tests operating lines and relationship builds against the shared API host. Each test makes its
 * own user and project with NewSite. Seed then writes lines, cells, assignments, analysis pairs
 * and stored relationships straight into the database by list index, because the HTTP writes are
 * refused without a licence. Builds are queued on the hosted RelationshipBuildManager, Finished
 * polls the run over HTTP until it ends, and Relationships reads the stored rows of the seeded
 * features. HubEvents listens to the edits hub over a raw WebSocket, so status and command events
 * can be checked after the fact.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetTopologySuite.Geometries;
using Torridor.Api.Services;
using Torridor.Business.Analysis.Helpers;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Services;
using Torridor.DataEf;

namespace Torridor.Tests;

/// <summary>
/// Operating lines and relationship builds. Writes are licence-gated: the build is started
/// from behind the gate with what StartBuild calls after its check, and read back over HTTP.
/// </summary>
[Collection("api")]
public class OperatingLineTests(ApiFactory api)
{
    /// <summary>
    /// The writer's HTTP client, their user id and their project's id, passed to every helper.
    /// </summary>
    private record Site(HttpClient Http, Guid UserId, Guid ProjectId);

    /// <summary>A writer (every system role, no licence) with a project of their own, made over HTTP.</summary>
    private async Task<Site> NewSite()
    {
        // A random eight-character suffix keeps user and project names apart across tests that
        // share one database.
        var name = "ol" + Guid.NewGuid().ToString("N")[..8];
        var http = await new ApiStartTests(api).AddUser(await api.SignIn(), name, SystemRole.All);
        // The project has a single criterion, DESR, which is the only criterion the seeded cells
        // and relationships use.
        var added = await http.PostAsJsonAsync("/api/myprojects/add", new
        {
            name, description = name, srid = 32618, projectionDef = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs",
            wktGeographicOriginPoint = "POINT(-77 38)", criteria = new[] { new { criteria = "DESR", index = 0, notes = "" } }
        });
        var project = await added.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(added.IsSuccessStatusCode, project.ToString());
        // The writer's user id is taken from the project's createdByUserId.
        return new(http, project.GetProperty("createdByUserId").GetGuid(), project.GetProperty("id").GetGuid());
    }

    /// <summary>
    /// What the gated writes and an analysis leave for a build: facilities with a face each, lines
    /// by priority, DESR cells (line, line) = value, each facility's lines, analysis results
    /// pairing (PES, ES), and relationships already stored on pairs.
    /// </summary>
    private async Task<(Guid[] F, Guid[] L)> Seed(Site site, int[] priorities, (int A, int B, string Value)[] cells,
        int[][] lines, (int Pes, int Es)[] pairs, params (int Pes, int Es, string Value, bool Overridden)[] stored)
    {
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TorridorDbContext>();
        // Every feature, face, crown and search zone uses this same 10 by 10 square.
        var square = new GeometryFactory().ToGeometry(new Envelope(0, 10, 0, 10));
        var layer = new MapLayer { Id = Guid.NewGuid(), Name = "L", HostProjectId = site.ProjectId };
        var features = lines.Select((_, i) => new MapFeature
        {
            Id = Guid.NewGuid(), Name = "F" + i, Shape = square, HostProjectId = site.ProjectId, LayerId = layer.Id,
            Faces = [new FeatureFace { Id = Guid.NewGuid(), Name = "f", FaceShape = square, CrownShape = square, PesSearchZoneShape = square, EsSearchZoneShape = square }]
        }).ToList();
        // Line i gets priorities[i] and the name OL followed by i.
        var ols = priorities.Select((p, i) => new OperatingLine { Id = Guid.NewGuid(), ProjectId = site.ProjectId, Name = "OL" + i, Priority = p }).ToList();
        db.Add(layer);
        db.AddRange(features);
        db.AddRange(ols);
        // Stored cells hold the smaller line id first, as OperatingLineBo.UpsertCells writes them.
        db.AddRange(cells.Select(c => (a: ols[c.A].Id, b: ols[c.B].Id, c.Value)).Select(c => new OperatingLineCell
        {
            Id = Guid.NewGuid(), FromOperatingLineId = c.a.CompareTo(c.b) <= 0 ? c.a : c.b,
            ToOperatingLineId = c.a.CompareTo(c.b) <= 0 ? c.b : c.a, Criteria = "DESR", Value = c.Value
        }));
        // One assignment row for each line index listed for each feature.
        db.AddRange(lines.SelectMany((ls, f) => ls.Select(l => new FeatureOperatingLine
            { Id = Guid.NewGuid(), FeatureId = features[f].Id, OperatingLineId = ols[l].Id, ProjectId = site.ProjectId })));
        // One analysis set shared by all pairs, saved through the AnalysisFeature navigation.
        var set = new AnalysisSet { HostProjectId = site.ProjectId, RequestDate = DateTime.UtcNow };
        db.AddRange(pairs.Select(p => new AnalysisFeature
        {
            AnalysisSet = set, FeatureId = features[p.Pes].Id, EncumberanceResults = [new EncumberanceResult
            {
                // Each pair becomes an EncumberanceResult from the PES feature's only face to the
                // ES feature's only face, with a short measurement line.
                ProjectId = site.ProjectId, PesId = features[p.Pes].Id, PesFaceId = features[p.Pes].Faces[0].Id, EsFaceId = features[p.Es].Faces[0].Id,
                MeasurementLine = new LineString([new(0, 0), new(1, 1)]), AnalysisTimestamp = DateTime.UtcNow
            }]
        }));
        // Relationships that exist before any build; Overridden marks the ones set by the user.
        db.AddRange(stored.Select(r => new FeatureRelationship
            { Id = Guid.NewGuid(), PesId = features[r.Pes].Id, EsId = features[r.Es].Id, Criteria = "DESR", Name = "R", Value = r.Value, IsUserOverridden = r.Overridden }));
        await db.SaveChangesAsync();
        // Ids come back in input order, so tests index them the same way as the arguments.
        return (features.Select(f => f.Id).ToArray(), ols.Select(l => l.Id).ToArray());
    }

    /// <summary>The build worker the program hosts; StartBuild calls it after its writer check.</summary>
    private RelationshipBuildManager Builds => api.Services.GetServices<IHostedService>().OfType<RelationshipBuildManager>().Single();

    /// <summary>
    /// Polls the run every 100 ms for up to 100 retries, about ten seconds, and returns it once its
    /// status is Completed or any higher value. On timeout the last read is returned, so the
    /// caller's assertions fail.
    /// </summary>
    private static async Task<JsonElement> Finished(Site site, Guid runId)
    {
        for (var i = 0; ; i++, await Task.Delay(100))
        {
            var run = await site.Http.GetFromJsonAsync<JsonElement>($"/api/operatingline/build/{runId}");
            if (run.GetProperty("status").GetInt32() >= (int)BuildRunStatus.Completed || i == 100)
                return run;
        }
    }

    /// <summary>
    /// Reads in a fresh scope every relationship whose PES is one of the given features, so a test
    /// sees only its own project's rows.
    /// </summary>
    private async Task<List<FeatureRelationship>> Relationships(Guid[] features)
    {
        using var scope = api.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TorridorDbContext>().Set<FeatureRelationship>()
            .Where(r => features.Contains(r.PesId)).ToListAsync();
    }

    [Fact]
    public async Task WritesWithoutALicenceAreRefusedAndChangeNothing()
    {
        var site = await NewSite();
        // One line and one feature assigned to it, enough for each refused body to name real ids.
        var (f, l) = await Seed(site, [1], [], [[0]], []);
        var id = site.ProjectId;

        foreach (var (route, body) in new (string, object)[]
        {
            ("lines", new { projectId = id, lines = new[] { new { name = "A", priority = 2 } } }),
            ("cells", new { projectId = id, cells = new[] { new { fromId = l[0], toId = l[0], criteria = "DESR", value = "x" } } }),
            ("assign", new { projectId = id, assignments = new[] { new { featureId = f[0], operatingLineIds = Array.Empty<Guid>() } } }),
            ("build", new { projectId = id }), ("clearOverrides", new { projectId = id }), ("resetAll", new { projectId = id })
        })
        {
            var refused = await site.Http.PostAsJsonAsync("/api/operatingline/" + route, body);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Contains("license", await refused.Content.ReadAsStringAsync());
        }

        // Still one line and one assignment, so the refused lines and assign bodies took no
        // effect; with no build run, the latest-run endpoint gives 204.
        var state = await site.Http.GetFromJsonAsync<JsonElement>($"/api/operatingline?projectId={id}");
        Assert.Single(state.GetProperty("lines").EnumerateArray());
        Assert.Single(state.GetProperty("assignments").EnumerateArray());
        Assert.Equal(HttpStatusCode.NoContent, (await site.Http.GetAsync($"/api/operatingline/build?projectId={id}")).StatusCode);
    }

    [Fact]
    public async Task AProjectReaderReadsTheLinesCellsAndAssignmentsAndOthersAreRefused()
    {
        var site = await NewSite();
        var (f, l) = await Seed(site, [2, 1], [(1, 0, "x")], [[0, 1]], []);
        var admin = await api.SignIn();
        var reader = await new ApiStartTests(api).AddUser(admin, "olr" + Guid.NewGuid().ToString("N")[..8], SystemRole.ProjectReader);
        using (var scope = api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TorridorDbContext>();
            var readerId = (await reader.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("id").GetGuid();
            // Membership is granted directly as a ProjectUser row with ProjectReader.
            db.Add(new ProjectUser { Id = Guid.NewGuid(), ProjectId = site.ProjectId, UserId = readerId, Role = ProjectRole.ProjectReader });
            await db.SaveChangesAsync();
        }

        var state = await reader.GetFromJsonAsync<JsonElement>($"/api/operatingline?projectId={site.ProjectId}");

        // Lines come back ordered by priority, so l[1] with priority 1 comes before l[0].
        Assert.Equal([l[1], l[0]], state.GetProperty("lines").EnumerateArray().Select(x => x.GetProperty("id").GetGuid()));
        var cell = Assert.Single(state.GetProperty("cells").EnumerateArray());
        Assert.Equal("x", cell.GetProperty("value").GetString());
        var assignment = Assert.Single(state.GetProperty("assignments").EnumerateArray());
        Assert.Equal(f[0], assignment.GetProperty("featureId").GetGuid());
        Assert.Equal(2, assignment.GetProperty("operatingLineIds").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("lastBuildRun").ValueKind);
        // The signed-in administrator, never added to this project, is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"/api/operatingline?projectId={site.ProjectId}")).StatusCode);
    }

    [Fact]
    public async Task ABuildIsQueuedRunsWritesRelationshipsAndReportsOverHttpAndTheHub()
    {
        var site = await NewSite();
        // One line with a cell to itself, two features both on it, and one analysis pair with F0
        // as PES and F1 as ES.
        var (f, _) = await Seed(site, [1], [(0, 0, "same")], [[0], [0]], [(0, 1)]);
        // Joined before queueing, so no build event is missed.
        await using var hub = await HubEvents.Join(site);

        // Queues directly on the manager, the call StartBuild makes after its licence check, and
        // gets back the new run's id.
        var (accepted, runId) = Builds.TryEnqueueBuild(site.ProjectId, site.UserId.ToString());
        Assert.True(accepted);
        // The tracker reports the project busy as soon as the build is queued.
        Assert.True(api.Services.GetRequiredService<IRelationshipBuildTracker>().IsBuildActive(site.ProjectId));
        var run = await Finished(site, runId!.Value);

        Assert.Equal((int)BuildRunStatus.Completed, run.GetProperty("status").GetInt32());
        Assert.Equal(1, run.GetProperty("pairsProcessed").GetInt32());
        var latest = await site.Http.GetFromJsonAsync<JsonElement>($"/api/operatingline/build?projectId={site.ProjectId}");
        Assert.Equal(runId, latest.GetProperty("id").GetGuid());
        var stored = Assert.Single(await Relationships(f));
        // The relationship takes the shared line's cell value, points at F1 and carries this run's
        // id as its batch.
        Assert.Equal(("same", f[1], runId), (stored.Value, stored.EsId, stored.BuildBatchId));
        // Until searches every event received so far, so these three checks pass whatever order
        // the events arrived in.
        await hub.Until("RelationshipBuildStatus", e => e.GetProperty("status").GetInt32() == (int)BuildRunStatus.Running);
        await hub.Until("RelationshipBuildStatus", e => e.GetProperty("status").GetInt32() == (int)BuildRunStatus.Completed);
        await hub.Until("CommandExecuted", e => e.GetProperty("lastCommand").GetProperty("name").GetString() == "Build Relationships (1)");
        // Once the run has finished, the manager no longer reports the project as active.
        Assert.False(Builds.IsBuildActive(site.ProjectId));
    }

    [Fact]
    public async Task TheBuildTakesTheSharedLineElseEachTopLineReportsConflictsAndKeepsOverrides()
    {
        var site = await NewSite();
        // Lines 0, 1, 2 by priority. F0 sits on 0 and 1, F1 on 1, F2 on 2, F3 on 0, F4 on 1.
        var (f, _) = await Seed(site, [1, 2, 3], [(0, 0, "same0"), (1, 2, "cross12"), (2, 0, "cross02"), (1, 1, "same1")],
            [[0, 1], [1], [2], [0], [1]], [(3, 0), (1, 2), (0, 2), (1, 3), (1, 4)],
            (1, 3, "stale", false), (1, 4, "mine", true));

        // Queues the build and waits for its run in one step.
        var run = await Finished(site, Builds.TryEnqueueBuild(site.ProjectId, site.UserId.ToString()).BuildRunId!.Value);

        // Results are keyed by feature index pair (PES, ES) to compare with the expected table.
        var values = (await Relationships(f)).ToDictionary(r => (Array.IndexOf(f, r.PesId), Array.IndexOf(f, r.EsId)), r => r.Value);
        Assert.Equal(new Dictionary<(int, int), string>
        {
            [(3, 0)] = "same0",   // shared line 0 wins over F0's other line
            [(1, 2)] = "cross12", // no shared line, one line each: their cell
            [(0, 2)] = "cross02", // no shared line: the top line of each side
            [(1, 4)] = "mine",    // overridden by the user: kept
        }, values);             // (1, 3): lines 1 and 0 have no cell, so the stale relationship is gone
        // Conflicts on the run, keyed the same way; (1, 2) has one line on each side and (1, 4) is
        // overridden, and neither is expected among them.
        var conflicts = run.GetProperty("conflicts").EnumerateArray().ToDictionary(
            c => (Array.IndexOf(f, c.GetProperty("pesId").GetGuid()), Array.IndexOf(f, c.GetProperty("esId").GetGuid())),
            c => ((ConflictKind)c.GetProperty("kind").GetInt32(), c.GetProperty("resolvedValue").GetString()));
        Assert.Equal(new Dictionary<(int, int), (ConflictKind, string?)>
        {
            [(3, 0)] = (ConflictKind.BestSharedLine, "same0"),
            [(0, 2)] = (ConflictKind.TopOfEachAmbiguous, "cross02"),
            [(1, 3)] = (ConflictKind.ResolvedToUnrelated, null),
        }, conflicts);

        // The analyzers' matrix helper makes the same choice from the same tables.
        using var scope = api.Services.CreateScope();
        // For (1, 4) the helper gives same1 from the tables, while the stored row keeps the user's
        // value; for (1, 3) it gives null, as the build did.
        var matrix = await RelationshipMatrixHelper.LoadMatrixAsync(scope.ServiceProvider.GetRequiredService<ITorridorRepository>(), site.ProjectId);
        Assert.Equal(["same0", "cross12", "cross02", null, "same1"],
            new[] { (3, 0), (1, 2), (0, 2), (1, 3), (1, 4) }.Select(p => RelationshipMatrixHelper.Resolve(matrix, f[p.Item1], f[p.Item2], "DESR")));
    }

    [Fact]
    public async Task OneBuildPerProjectIsQueuedAndCancellingLeavesTheProjectAsItWas()
    {
        var site = await NewSite();
        // A stored relationship old on the one pair, which a completed build would replace with
        // new.
        var (f, _) = await Seed(site, [1], [(0, 0, "new")], [[0], [0]], [(0, 1)], (0, 1, "old", false));

        var (_, runId) = Builds.TryEnqueueBuild(site.ProjectId, site.UserId.ToString());
        // A second request while the first run is still queued or running is refused with no run
        // id.
        var second = Builds.TryEnqueueBuild(site.ProjectId, site.UserId.ToString());
        // The run is cancelled straight away, and TryCancel returns true for it.
        Assert.True(Builds.TryCancel(runId!.Value));
        var run = await Finished(site, runId.Value);

        Assert.Equal((false, (Guid?)null), second);
        Assert.Equal((int)BuildRunStatus.Cancelled, run.GetProperty("status").GetInt32());
        // The earlier relationship keeps its value and has no batch id, so the cancelled run left
        // no writes behind.
        var kept = Assert.Single(await Relationships(f));
        Assert.Equal(("old", (Guid?)null), (kept.Value, kept.BuildBatchId));
        // Cancelling also clears the project's ActiveBuildRunId.
        using (var scope = api.Services.CreateScope())
            Assert.Null((await scope.ServiceProvider.GetRequiredService<TorridorDbContext>().Set<Project>().SingleAsync(p => p.Id == site.ProjectId)).ActiveBuildRunId);
        // With the project free again, a new build is accepted and runs to completion.
        var next = Builds.TryEnqueueBuild(site.ProjectId, site.UserId.ToString());
        Assert.True(next.Accepted);
        Assert.Equal((int)BuildRunStatus.Completed, (await Finished(site, next.BuildRunId!.Value)).GetProperty("status").GetInt32());
    }

    /// <summary>A client of /hubs/edits on a bare WebSocket (SignalR's JSON protocol) in the project's group.</summary>
    private sealed class HubEvents : IAsyncDisposable
    {
        private readonly ClientWebSocket socket = new();
        /// <summary>
        /// Filled by the background Read loop and scanned by Until at the same time, hence a
        /// concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<JsonElement> events = new();
        private Task reader = Task.CompletedTask;

        public static async Task<HubEvents> Join(Site site)
        {
            var hub = new HubEvents();
            var token = site.Http.DefaultRequestHeaders.Authorization!.Parameter;
            // The bearer token is passed as the access_token query value on a ws URL built from
            // the client's base address.
            await hub.socket.ConnectAsync(new UriBuilder(site.Http.BaseAddress!) { Scheme = "ws", Path = "/hubs/edits", Query = "access_token=" + token }.Uri, default);
            // SignalR's JSON handshake, then an invocation (type 1) of ConnectProject with
            // invocation id 1, carrying the project id.
            await hub.Send("{\"protocol\":\"json\",\"version\":1}");
            await hub.Send($"{{\"type\":1,\"invocationId\":\"1\",\"target\":\"ConnectProject\",\"arguments\":[\"{site.ProjectId}\"]}}");
            hub.reader = Task.Run(hub.Read);
            // Waits for a reply with an invocationId, the answer to ConnectProject, before the
            // caller goes on.
            await hub.Until(null, e => e.TryGetProperty("invocationId", out _));
            return hub;
        }

        /// <summary>
        /// Every SignalR JSON message is terminated by the record separator U+001E.
        /// </summary>
        private Task Send(string message) => socket.SendAsync(Encoding.UTF8.GetBytes(message + "\u001e"), WebSocketMessageType.Text, true, default);

        private async Task Read()
        {
            // 64 KiB per receive; a message split across receives is carried over in text.
            var buffer = new byte[1 << 16];
            var text = new StringBuilder();
            // The loop ends once the socket leaves Open, as it does after Abort in DisposeAsync.
            while (socket.State == WebSocketState.Open)
            {
                text.Append(Encoding.UTF8.GetString(buffer, 0, (await socket.ReceiveAsync(buffer, default)).Count));
                // Text after the last separator is an unfinished message and stays in the buffer
                // for the next receive. Each complete one is parsed and cloned, so it outlives its
                // JsonDocument.
                var frames = text.ToString().Split('\u001e');
                text.Clear().Append(frames[^1]);
                foreach (var frame in frames[..^1])
                    events.Enqueue(JsonDocument.Parse(frame).RootElement.Clone());
            }
        }

        /// <summary>Waits for a message, or with a target for that event whose first argument matches.</summary>
        public async Task Until(string? target, Func<JsonElement, bool> match)
        {
            // Checks all queued events every 100 ms for up to 100 tries, about ten seconds. With
            // no target, match sees whole messages; otherwise only invocations of that target, and
            // only their first argument.
            for (var i = 0; i < 100; i++, await Task.Delay(100))
                if (events.Any(e => target == null ? match(e)
                    : e.TryGetProperty("target", out var t) && t.GetString() == target && match(e.GetProperty("arguments")[0])))
                    return;
            // The failure message lists every event received, to show what did arrive.
            Assert.Fail($"No {target} event: {string.Join(" ", events)}");
        }

        public async ValueTask DisposeAsync()
        {
            // Abort ends the pending receive with an exception; ContinueWith waits for the loop
            // while swallowing that fault, so disposal does not throw.
            socket.Abort();
            await reader.ContinueWith(_ => { });
            socket.Dispose();
        }
    }
}
