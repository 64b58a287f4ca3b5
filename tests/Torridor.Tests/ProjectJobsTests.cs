/*
 * Integration tests that drive the project endpoints over HTTP against a shared host and database,
 * plus a few service calls made directly inside a container scope. Register creates a user through
 * the registration routes and an admin approval, and can add the writer role; Add and Import
 * create projects that later steps read, edit, export or share. Behind builds a scope whose
 * request context carries a chosen user, so licence-gated services can be called without the HTTP
 * gate. Snapshot builds an in-memory export that Import posts back. The limit and concurrency
 * tests each start a separate ApiFactory on the same connection string with changed Settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.lib;
using Torridor.Business.Services;

namespace Torridor.Tests;

/// <summary>
/// Projects, export and import, sharing. Unlicensed jobs go over HTTP as a user
/// registered and approved through the program's routes; licence-gated writes run behind the gate
/// through the program's registered services with the current user as the JWT carries it.
/// </summary>
[Collection("api")]
public class ProjectJobsTests(ApiFactory api)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so typed reads
    /// match the JSON the API writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A PROJ definition in metres. Projects added with it pass the units check that the first test
    /// shows refusing a US-feet projection.
    /// </summary>
    private const string Utm = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs";
    /// <summary>
    /// The exact error text that every licence-gated write is expected to return in its 403 body.
    /// </summary>
    private const string Licence = "A valid license is required for editing.";

    /// <summary>Registers a NoAuth user, approves it as project admin + reader (a writer needs a licence
    /// to be approved) and, when asked, grants the writer role through the admin user update.</summary>
    private async Task<(HttpClient Client, Guid Id)> Register(ApiFactory host, bool writer = false)
    {
        // "u" plus the first 10 hex digits of a new GUID gives an 11-character handle that is
        // unique per call. The same text serves as the email local part and the idToken, which is
        // how the pending request is found below.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        // The client from the parameterless SignIn calls the /api/admin routes that list and
        // approve registrations and update users.
        var admin = await host.SignIn();
        (await host.CreateClient().PostAsJsonAsync("/account/RegisterNoAuth/", new { handle = name, email = $"{name}@example.com", idToken = name, organization = "Org" })).EnsureSuccessStatusCode();
        var pending = await admin.GetFromJsonAsync<List<JsonObject>>("/api/admin/registrations/get");
        // Single throws unless exactly one pending request has this idToken, so a lost or
        // duplicated registration fails here.
        var requestId = pending!.Single(r => (string?)r["idToken"] == name)["id"]!.GetValue<Guid>();
        // The role flags are combined with bitwise OR and sent as one integer in the route.
        var approved = await admin.PostAsJsonAsync($"/api/admin/registrations/approve/{(int)(SystemRole.ProjectAdmin | SystemRole.ProjectReader)}", new[] { requestId });
        // Only one request id was posted, so the approved list must hold exactly one user.
        var userId = (await approved.Content.ReadFromJsonAsync<List<UserInfo>>(Json))!.Single().Id;
        if (writer)
        {
            // The whole details object is read and posted back with only systemRole changed, so
            // the other fields go back as they were read.
            var details = await admin.GetFromJsonAsync<JsonObject>($"/api/admin/users/details/{userId}");
            details!["systemRole"] = (int)(SystemRole.ProjectAdmin | SystemRole.ProjectReader | SystemRole.ProjectWriter);
            (await admin.PostAsJsonAsync("/api/admin/users/update", details)).EnsureSuccessStatusCode();
        }
        // The returned client is signed in as the new user by handle, not as the admin.
        return (await host.SignIn(name), userId);
    }

    /// <summary>
    /// Posts a minimal project with one DESR criterion. The SRID 32618 is the EPSG code for WGS 84
    /// UTM zone 18N, matching the default projection.
    /// </summary>
    private static async Task<ProjectDetailsDto> Add(HttpClient client, string name, string projection = Utm)
    {
        var added = await client.PostAsJsonAsync("/api/myprojects/add", new
        {
            name, description = "d", srid = 32618, projectionDef = projection, wktGeographicOriginPoint = "POINT(-77 38.9)",
            criteria = new[] { new { criteria = "DESR", notes = "c", maxNeq = 5, searchDistance = 50 } },
        });
        // The response body is the assertion message, so a refused add shows the server's error.
        Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync());
        return (await added.Content.ReadFromJsonAsync<ProjectDetailsDto>(Json))!;
    }

    /// <summary>A scope of the program's container whose current user is the given one.</summary>
    private static IServiceScope Behind(ApiFactory host, Guid userId)
    {
        // The scope is returned to the caller, who must dispose it. Services resolved from it that
        // read the HTTP context accessor see the user set here.
        var scope = host.Services.CreateScope();
        // A token is made for the given id so the principal's claims match those a signed-in
        // request would carry.
        var token = host.Resolve<AuthManager>(scope).CreateSecurityToken("user", userId);
        // RequestServices points at this scope's provider, so anything resolved through the
        // context shares the same scoped services, such as the repository.
        host.Resolve<IHttpContextAccessor>(scope).HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(token.Claims, AuthManager.AuthScheme)),
            RequestServices = scope.ServiceProvider,
        };
        return scope;
    }

    /// <summary>A snapshot as the export writes it: a layer with two facilities, a decoration, a drawing
    /// and a to-do on the first facility.</summary>
    private static ProjectSnapshot Snapshot(ProjectState status = ProjectState.Active, string padding = "")
    {
        // One layer id is shared by every feature and by the project's single layer, so the import
        // has to keep that link.
        var layer = Guid.NewGuid();
        // For i = 0 the polygon is the square 0..50 by 0..50; for i = 1 it is 100..150 by 0..50.
        // The two 50 by 50 squares do not overlap. The padding goes into both descriptions, so a
        // padding of n characters adds about 2n to the JSON body.
        var features = Enumerable.Range(0, 2).Select(i => new FeatureDetails
        {
            Id = Guid.NewGuid(), LayerId = layer, Name = $"F{i}", Description = padding,
            wkt = $"POLYGON(({i * 100} 0, {i * 100 + 50} 0, {i * 100 + 50} 50, {i * 100} 50, {i * 100} 0))",
            Cats = [new() { Id = Guid.NewGuid(), Cat = "PES1", Criteria = "DESR" }],
            Attributes = [new() { Id = Guid.NewGuid(), Criteria = "DESR", Name = "a", Value = "1" }],
            Explosives = [new() { Id = Guid.NewGuid(), Criteria = "DESR", Name = "E", Attributes = [new() { Id = Guid.NewGuid(), Name = "weight", Value = "100" }] }],
            Faces = [], RelationsAsPes = [], RelationsAsEs = [],
        }).ToList();
        // The to-do points at features[0].Id, so after an import it must follow that feature's new
        // id. The name gets a random six-hex suffix so repeated imports stay apart.
        return new ProjectSnapshot
        {
            SchemaVersion = 3,
            Project = new ProjectDetailsDto
            {
                Id = Guid.NewGuid(), Name = "Snap " + Guid.NewGuid().ToString("N")[..6], Description = "s", Status = status, Srid = 32618,
                ProjectionDef = Utm, WktGeographicOriginPoint = "POINT (-77 38.9)", DateCreated = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc),
                Criteria = [new() { Id = Guid.NewGuid(), Criteria = "DESR", Notes = "c", MaxNeq = 5, SearchDistance = 50 }],
                Layers = [new() { Id = layer, Name = "L1", Visible = true, DisplayOrder = 1 }],
            },
            Features = features, Layouts = [],
            Decorations = [new() { Id = Guid.NewGuid(), Name = "Deco", ShapeWkt = "POINT (1 2)", Visible = true }],
            Drawings = [new() { Id = Guid.NewGuid(), Name = "Dr", RendererDef = "{}", CustomGraphics = [], Calcs = [], Encumberances = [] }],
            TodoItems = [new() { Id = Guid.NewGuid(), FeatureId = features[0].Id, Note = "todo", Status = "Idle" }],
            OperatingLines = [], OperatingLineCells = [], PlacementAnalyses = [],
        };
    }

    private static async Task<SnapshotImportResult> Import(HttpClient client, ProjectSnapshot snapshot)
    {
        // The snapshot is posted as the JSON body; the result carries the new project id and any
        // warnings.
        var imported = await client.PostAsJsonAsync("/api/myprojects/import/snapshot", snapshot);
        Assert.True(imported.IsSuccessStatusCode, await imported.Content.ReadAsStringAsync());
        return (await imported.Content.ReadFromJsonAsync<SnapshotImportResult>(Json))!;
    }

    /// <summary>
    /// Reads an NDJSON export: the tests treat the first line as a header with a projects list,
    /// then one snapshot per found project, then a trailer with a count.
    /// </summary>
    private static async Task<List<JsonObject>> ExportArchive(HttpClient client, params Guid[] projectIds)
    {
        var response = await client.PostAsJsonAsync("/api/myprojects/export/archive", new { projectIds });
        Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType!.MediaType);
        // RemoveEmptyEntries drops the empty piece after a trailing newline, so every remaining
        // line parses as one JSON object.
        var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return lines.Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
    }

    /// <summary>
    /// Checks both the 403 status and that the JSON error field equals the message exactly.
    /// </summary>
    private static async Task AssertRefused(HttpResponseMessage response, string message)
    {
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal(message, (await response.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.GetValue<string>());
    }

    /// <summary>
    /// Without a licence a plain project admin and reader adds, lists, reads and deletes projects.
    /// The writer-only template and restore steps run as a second user.
    /// </summary>
    [Fact]
    public async Task ANewUserAddsListsReadsDeletesAndRestoresProjectsWithoutALicence()
    {
        var (user, userId) = await Register(api);
        // The feet-based projection is refused with 400 before anything is stored.
        var refused = await user.PostAsJsonAsync("/api/myprojects/add", new
        {
            name = "Feet", description = "d", srid = 2248, wktGeographicOriginPoint = "POINT(-77 38.9)",
            projectionDef = "+proj=lcc +lat_1=38.3 +lat_2=39.45 +lat_0=37.66 +lon_0=-77 +datum=NAD83 +units=us-ft +no_defs",
        });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("The map projection must be in metres: its units are not metres (+units=m).",
            (string?)(await refused.Content.ReadFromJsonAsync<JsonObject>())!["error"]);

        var kept = await Add(user, "Kept");
        var gone = await Add(user, "Gone");
        var mine = await user.GetFromJsonAsync<List<UserProjectInfo>>("/api/myprojects", Json);
        // The creator's membership in the list carries the All role.
        Assert.Equal(ProjectRole.All, mine!.Single(p => p.ProjectId == kept.Id).Role);
        var details = await user.GetFromJsonAsync<ProjectDetailsDto>($"/api/myprojects/{kept.Id}", Json);
        // The three values are compared as one tuple: name, the only member's id and the only
        // criterion.
        Assert.Equal(("Kept", userId, "DESR"), (details!.Name, details.Users.Single().UserId, details.Criteria.Single().Criteria));
        var dash = await user.GetFromJsonAsync<JsonObject>($"/api/myprojects/{kept.Id}/dash");
        Assert.Equal("Kept", (string?)dash!["projectDetails"]!["name"]);
        (await user.PostAsync("/api/myprojects/notify-me", null)).EnsureSuccessStatusCode();

        (await user.GetAsync($"/api/myprojects/{gone.Id}/delete")).EnsureSuccessStatusCode();
        // Once deleted, the project answers with the same not-found message an unknown id gets.
        await AssertRefused(await user.GetAsync($"/api/myprojects/{gone.Id}"), "This is not a valid user name, layer, or project.");

        // The default template and restoring need the writer system role, which needs no licence.
        var (writer, _) = await Register(api, writer: true);
        var template = await writer.GetFromJsonAsync<ProjectDetailsDto>("/api/myprojects/default", Json);
        // The template has basemap 1, the conservative analysis default and the placeholder name.
        Assert.Equal((1, AnalysisDefault.Conservative, "[Project]"), (template!.Basemap!.BasemapId, template.AnalysisDefaultValues, template.Name));
        // The project is made by importing a snapshot whose status is Archived, so restore has
        // something to act on.
        var archived = (await Import(writer, Snapshot(ProjectState.Archived))).ProjectId;
        (await writer.GetAsync($"/api/myprojects/{archived}/restore")).EnsureSuccessStatusCode();
        var restored = await writer.GetFromJsonAsync<List<UserProjectInfo>>("/api/myprojects", Json);
        Assert.Equal(ProjectState.Active, restored!.Single(p => p.ProjectId == archived).ProjectStatus);
    }

    /// <summary>
    /// A user with the writer role still gets 403 with the licence text from every route listed
    /// here.
    /// </summary>
    [Fact]
    public async Task LicenceGatedProjectWritesAnswer403WithTheLicenceMessage()
    {
        var (user, userId) = await Register(api, writer: true);
        var project = await Add(user, "Gated");
        var id = project.Id;
        // A null body is posted as JSON null; the routes are expected to refuse before reading a
        // body.
        var writes = new (string Path, object? Body)[]
        {
            ("/api/myprojects/update", project),
            ("/api/myprojects/update/withSegmentation", new { project, edits = Array.Empty<object>() }),
            ($"/api/myprojects/{id}/update/metadata", new { name = "x" }),
            ($"/api/myprojects/{id}/update/decorationStyles", new { decorationStyles = "{}" }),
            ($"/api/myprojects/{id}/update/users", project.Users),
            ($"/api/myprojects/{id}/update/user-roles", new[] { new { userId, role = ProjectRole.All } }),
            ($"/api/myprojects/{id}/users/{userId}/remove", null),
            ($"/api/myprojects/{id}/copy", null),
            ($"/api/myprojects/share/{id}/true", "memo"),
            ($"/api/myprojects/share/{id}/false", "memo"),
        };
        foreach (var (path, body) in writes)
            await AssertRefused(await user.PostAsJsonAsync(path, body), Licence);
        await AssertRefused(await user.GetAsync($"/api/myprojects/{id}/archive"), Licence);
        await AssertRefused(await user.GetAsync($"/api/myprojects/{id}/export/snapshot"), Licence);
        // A writer deletes under the writer rules, so the licence applies to it too.
        await AssertRefused(await user.GetAsync($"/api/myprojects/{id}/delete"), Licence);
    }

    /// <summary>
    /// A user without the writer role stores edits by calling the edit service directly inside a
    /// scope that carries that user.
    /// </summary>
    [Fact]
    public async Task ProjectEditsBehindTheGateAreStored()
    {
        var (user, userId) = await Register(api);
        var project = await Add(user, "Edited");
        using (var scope = Behind(api, userId))
        {
            var edit = api.Resolve<IProjectEditService>(scope);
            // MyProjectsBusinessObject.Update keeps the metadata: the posted name is not applied.
            project.Name = "Renamed";
            project.Description = "new description";
            // The first criterion keeps its stored Id, so it is edited in place; the new AASTP
            // entry has no Id and is added.
            project.Criteria = [project.Criteria[0], new() { Criteria = "AASTP", Notes = "n", MaxNeq = 1, SearchDistance = 2 }];
            project.Criteria[0].Notes = "changed";
            await edit.Update(project, ProjectMetadataUpdate.Preserve);
            await edit.UpdateDecorationStyles(project.Id, new ProjectDecorationStylesDto { DecorationStyles = "{\"line\":1}" });
            // A decoration-style string of 65 KiB is refused with a validation exception.
            await Assert.ThrowsAsync<Torridor.Business.Exceptions.TorridorValidationException>(() =>
                edit.UpdateDecorationStyles(project.Id, new ProjectDecorationStylesDto { DecorationStyles = new string('x', 65 * 1024) }));
        }
        var updated = await user.GetFromJsonAsync<ProjectDetailsDto>($"/api/myprojects/{project.Id}", Json);
        // The description and styles are stored while the name stays "Edited".
        Assert.Equal(("Edited", "new description", "{\"line\":1}"), (updated!.Name, updated.Description, updated.DecorationStyles));
        // Criteria are compared after ordering, since the stored order is not fixed; "AASTP:n"
        // sorts before "DESR:changed".
        Assert.Equal(["AASTP:n", "DESR:changed"], updated.Criteria.Select(c => $"{c.Criteria}:{c.Notes}").Order());

        using (var scope = Behind(api, userId))
        {
            var edit = api.Resolve<IProjectEditService>(scope);
            // Padding spaces are trimmed from Name, and an Organization of only a space ends up
            // stored as null, as checked below.
            await edit.UpdateMetadata(project.Id, new ProjectMetadataDto { Name = " Site A ", InstallationName = "Base", Organization = " " });
            await Assert.ThrowsAsync<Torridor.Business.Exceptions.TorridorValidationException>(() =>
                edit.UpdateMetadata(project.Id, new ProjectMetadataDto { Name = new string('n', 256) }));
            project.Criteria = [];
            // Sending an empty criteria list removes every stored criterion, giving a count of 0.
            await edit.Update(project, ProjectMetadataUpdate.Preserve);
        }
        updated = await user.GetFromJsonAsync<ProjectDetailsDto>($"/api/myprojects/{project.Id}", Json);
        Assert.Equal(("Site A", "Base", null, 0), (updated!.Name, updated.InstallationName, updated.Organization, updated.Criteria.Count));
    }

    [Fact]
    public async Task SnapshotsImportOnceAtATimeAndArchivesExportAsNdjson()
    {
        // A separate host on the same database, so the settings below apply only to this test.
        using var guarded = new ApiFactory(api.ConnectionString);
        // One import at a time with no queue: a second import while the slot is held has nowhere
        // to wait.
        guarded.Settings["Import:MaxConcurrent"] = "1";
        guarded.Settings["Import:MaxQueued"] = "0";
        var (user, _) = await Register(guarded);
        var snapshot = Snapshot();
        // Basemap 99 and a random URL are not available on this server, so the import still
        // succeeds but adds the single warning checked below.
        snapshot.Project.Basemap = new ProjectDetailsDto.BasemapInfo { BasemapId = 99 };
        snapshot.Project.BaseMapUrl = Guid.NewGuid().ToString();
        var imported = await Import(user, snapshot);
        Assert.Equal(["No background map was set: this project's Hosted Imagery isn't available to you on this server."], imported.Warnings);
        var other = await Add(user, "Other");

        var guard = guarded.Services.GetRequiredService<ImportConcurrencyGuard>();
        // Taking the only slot directly makes the HTTP import that follows find the guard full.
        Assert.True(await guard.TryEnterAsync(default));
        var busy = await user.PostAsJsonAsync("/api/myprojects/import/snapshot", Snapshot());
        // The slot is released before the asserts run.
        guard.Exit();
        Assert.Equal(HttpStatusCode.TooManyRequests, busy.StatusCode);
        // The 429 answer tells the client to retry after 5 seconds.
        Assert.Equal("5", busy.Headers.RetryAfter!.ToString());

        // Two real ids and one random id give four lines: header, two snapshots and a trailer
        // counting 2. The unknown id produces no line.
        var lines = await ExportArchive(user, imported.ProjectId, other.Id, Guid.NewGuid());
        Assert.Equal(4, lines.Count);
        Assert.Equal(new[] { other.Id, imported.ProjectId }.Order(), lines[0]["projects"]!.AsArray().Select(p => p!["id"]!.GetValue<Guid>()).Order());
        // featureCount is 2 because Snapshot always builds two features.
        Assert.Equal(2, lines[0]["projects"]!.AsArray().Single(p => p!["id"]!.GetValue<Guid>() == imported.ProjectId)!["featureCount"]!.GetValue<int>());
        // The range 1..3 takes indexes 1 and 2, the two snapshot lines between header and trailer.
        var exported = lines[1..3].Select(l => l.Deserialize<ProjectSnapshot>(Json)!).ToDictionary(s => s.Project.Id);
        Assert.Equal(["F0", "F1"], exported[imported.ProjectId].Features.Select(f => f.Name).Order());
        Assert.Equal(2, lines[3]["count"]!.GetValue<int>());
    }

    [Fact]
    public async Task SnapshotSizeAndArchiveRequestLimitsAreEnforced()
    {
        using var limited = new ApiFactory(api.ConnectionString);
        // With a 20,000-byte limit, padding of 20,000 characters in each of two descriptions makes
        // a body of more than 40,000 bytes and answers 413. Padding of 5,000 gives about 10,000
        // bytes of padding and passes.
        limited.Settings["Import:MaxSnapshotBytes"] = "20000";
        var (user, userId) = await Register(limited);
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge,
            (await user.PostAsJsonAsync("/api/myprojects/import/snapshot", Snapshot(padding: new string('p', 20000)))).StatusCode);
        await Import(user, Snapshot(padding: new string('p', 5000)));

        // An archive request without projectIds answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("/api/myprojects/export/archive", new { })).StatusCode);
        // 10,001 distinct ids are over the export limit. Each id is about 39 bytes of JSON (36
        // characters, two quotes and a comma), so 10,001 ids come to about 390,000 bytes. That is
        // under the 512 KiB body cap, so the count check is what refuses them.
        var tooMany = await user.PostAsJsonAsync("/api/myprojects/export/archive", new { projectIds = Enumerable.Range(0, 10_001).Select(_ => Guid.NewGuid()) });
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
        Assert.Contains("Too many projects selected for export.", await tooMany.Content.ReadAsStringAsync());
        // Repeated ids count once; a body past 512 KiB is refused before it is read.
        Assert.Equal(2, (await ExportArchive(user, Enumerable.Repeat(Guid.NewGuid(), 10_001).ToArray())).Count);
        // 14,000 ids at about 39 bytes each come to roughly 546,000 bytes, past the 524,288 bytes
        // of 512 KiB, so the request answers 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await user.PostAsJsonAsync("/api/myprojects/export/archive",
            new { projectIds = Enumerable.Range(0, 14_000).Select(_ => Guid.NewGuid()) })).StatusCode);

        var guard = limited.Services.GetRequiredService<ExportConcurrencyGuard>();
        // The export guard counts per user: holding this user's entry makes their next export
        // answer 429 with a user scope in the body.
        Assert.Equal(ExportEntryResult.Ok, guard.TryEnter(userId));
        var busy = await user.PostAsJsonAsync("/api/myprojects/export/archive", new { projectIds = new[] { Guid.NewGuid() } });
        guard.Exit(userId);
        Assert.Equal(HttpStatusCode.TooManyRequests, busy.StatusCode);
        Assert.Contains("\"scope\":\"user\"", await busy.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A project exported and imported again as a copy has the same content, with new ids and every
    /// reference following them.
    /// </summary>
    [Fact]
    public async Task ASnapshotExportedAndImportedAgainGivesAnEqualProject()
    {
        var (user, userId) = await Register(api);
        var source = (await Import(user, Snapshot())).ProjectId;
        SnapshotImportResult copy;
        using (var scope = Behind(api, userId))
        {
            // What MyProjectsBusinessObject.CopySnapshot does after its Authorize call.
            var service = api.Resolve<IProjectExportImportService>(scope);
            // The export result goes straight into the import, with Copy mode for naming, as the
            // user from the scope.
            copy = await service.ImportSnapshot(await service.ExportSnapshot(source), userId, ImportNameMode.Copy);
        }
        var lines = await ExportArchive(user, source, copy.ProjectId);
        var snapshots = lines[1..3].Select(l => l.Deserialize<ProjectSnapshot>(Json)!).ToDictionary(s => s.Project.Id);
        var (original, copied) = (snapshots[source], snapshots[copy.ProjectId]);
        // A copy gets the copy-style name template, numbered when the project is added.
        Assert.Matches($@"^{original.Project.Name} Copy +01$", copied.Project.Name);
        // The copy records the source project as its parent.
        Assert.Equal(source, copied.Project.ParentId);

        // Equal apart from ids, name, dates and edit times: the ids are new and every link follows them.
        static string Shape(ProjectSnapshot s)
        {
            // Features are sorted by name so that the export order does not affect the comparison.
            // This changes the snapshot passed in.
            s.Features = s.Features.OrderBy(f => f.Name).ToList();
            var node = JsonSerializer.SerializeToNode(s, Json)!;
            // Name and creation date are removed because a copy is expected to differ in both.
            node["project"]!.AsObject().Remove("name");
            node["project"]!.AsObject().Remove("dateCreated");
            // Maps each distinct GUID string to "#n" in the order first seen. If the first GUID
            // met is a project id, it becomes "#0", and every later use of it also becomes "#0".
            // So two snapshots match when their links have the same structure, whatever the actual
            // ids are.
            var ids = new Dictionary<string, string>();
            void Walk(JsonNode? n)
            {
                if (n is JsonArray a) foreach (var i in a) Walk(i);
                if (n is not JsonObject o) return;
                // Keys are copied to a list first, because entries are removed or replaced while
                // looping.
                foreach (var key in o.Select(p => p.Key).ToList())
                {
                    // Parent links and edit timestamps are dropped at every depth. Any string
                    // value that parses as a GUID is renamed; all other values are walked into.
                    if (key is "parentId" or "editTimestamp" or "analysisEditTimestamp") o.Remove(key);
                    else if (o[key] is JsonValue v && v.TryGetValue<string>(out var text) && Guid.TryParse(text, out _))
                        o[key] = ids.TryGetValue(text, out var seen) ? seen : ids[text] = $"#{ids.Count}";
                    else Walk(o[key]);
                }
            }
            Walk(node);
            return node.ToJsonString();
        }
        Assert.Equal(Shape(original), Shape(copied));
        // The copied to-do points at the copied F0, not at the original feature.
        Assert.Equal(copied.Features.Single(f => f.Name == "F0").Id, copied.TodoItems.Single().FeatureId);
        // The copied features sit on the copied layer.
        Assert.Equal(copied.Project.Layers.Single().Id, copied.Features[0].LayerId);
    }

    /// <summary>
    /// Three users with the writer role: the creator, a member who is later given the reader role,
    /// and a stranger with no role on the project.
    /// </summary>
    [Fact]
    public async Task ProjectRolesDecideWhoReadsAndWritesAProject()
    {
        var (owner, ownerId) = await Register(api, writer: true);
        var (member, memberId) = await Register(api, writer: true);
        var (stranger, _) = await Register(api, writer: true);
        var project = await Add(owner, "Roles");

        // The creator's role passes the reader, writer and admin checks and meets the licence gate.
        (await owner.GetAsync($"/api/myprojects/{project.Id}")).EnsureSuccessStatusCode();
        // The owner's writes are refused only with the licence text, so the project-role checks
        // let them through.
        await AssertRefused(await owner.PostAsJsonAsync("/api/myprojects/update", project), Licence);
        await AssertRefused(await owner.PostAsJsonAsync($"/api/myprojects/{project.Id}/update/users", project.Users), Licence);

        // The administrator makes the member a reader through the admin user update.
        var admin = await api.SignIn();
        var details = await admin.GetFromJsonAsync<JsonObject>($"/api/admin/users/details/{memberId}");
        // The projects array is replaced with a single entry giving the member the reader role on
        // this project.
        details!["projects"] = new JsonArray(new JsonObject { ["projectId"] = project.Id, ["role"] = (int)ProjectRole.ProjectReader });
        (await admin.PostAsJsonAsync("/api/admin/users/update", details)).EnsureSuccessStatusCode();

        var read = await member.GetFromJsonAsync<JsonObject>($"/api/myprojects/{project.Id}/dash");
        // In the dashboard the member reads, the owner's lastOpened is null.
        Assert.Null(read!["projectDetails"]!["users"]!.AsArray().Single(u => u!["userId"]!.GetValue<Guid>() == ownerId)!["lastOpened"]);
        // A reader's update is refused with the access message instead of the licence text, so the
        // role check is met first.
        await AssertRefused(await member.PostAsJsonAsync("/api/myprojects/update", project), "This user account is not configured to access this project.");
        await AssertRefused(await member.GetAsync($"/api/myprojects/{project.Id}/delete"), "You are not authorized to delete this project.");
        // The stranger gets the same not-found message as a deleted project, for both the details
        // and the dashboard.
        await AssertRefused(await stranger.GetAsync($"/api/myprojects/{project.Id}"), "This is not a valid user name, layer, or project.");
        await AssertRefused(await stranger.GetAsync($"/api/myprojects/{project.Id}/dash"), "This is not a valid user name, layer, or project.");
    }

    /// <summary>
    /// Neither user has the writer role. A share is stored directly and then requested, edited,
    /// listed, cancelled and finally found expired.
    /// </summary>
    [Fact]
    public async Task AccessIsRequestedByShareTokenUpdatedAndCancelled()
    {
        var (owner, ownerId) = await Register(api);
        var (requester, requesterId) = await Register(api);
        var project = await Add(owner, "Shared");
        // A new six-character invite code serves as the share token.
        var token = new InviteCodeGenerator { CodeLength = 6 }.GenerateCode();
        async Task StoreShare(DateTime expires)
        {
            // What ProjectSharingBo.Share(on) does after its Authorize call.
            using var scope = Behind(api, ownerId);
            var repo = api.Resolve<ITorridorRepository>(scope);
            // The project is loaded, given the token and expiry, and saved through the repository
            // in the owner's scope.
            var stored = repo.Get<Project>().Single(p => p.Id == project.Id);
            stored.ShareToken = token;
            stored.ShareExpires = expires;
            repo.Update(stored);
            await repo.SaveChangesAsync();
        }
        // The share ends 24 hours from now, so requests are accepted.
        await StoreShare(DateTime.UtcNow + TimeSpan.FromHours(24));

        // A token that matches no project is refused.
        await AssertRefused(await requester.PostAsJsonAsync("/api/myprojects/share/requests/NOSUCH/true", "hi"), "This is not a valid project share.");
        var request = await (await requester.PostAsJsonAsync($"/api/myprojects/share/requests/{token}/true", "please")).Content.ReadFromJsonAsync<ProjectAccessRequestInfo>(Json);
        // The returned request is Open, belongs to the requester and carries an empty ProjectId.
        Assert.Equal((ProjectAccessRequest.RequestStatus.Open, requesterId, Guid.Empty), (request!.Status, request.UserId!.Value, request.ProjectId));
        // A second request for the same share while one is open is refused.
        await AssertRefused(await requester.PostAsJsonAsync($"/api/myprojects/share/requests/{token}/true", "again"), "This project has already been requested.");
        request.UserMemo = "please, now";
        var updated = await requester.PostAsJsonAsync("/api/myprojects/share/requests/update", request);
        Assert.Equal("please, now", (await updated.Content.ReadFromJsonAsync<ProjectAccessRequestInfo>(Json))!.UserMemo);
        // The owner may not edit the requester's request through this route.
        await AssertRefused(await owner.PostAsJsonAsync("/api/myprojects/share/requests/update", request), "This is not an authorized project request.");

        var listed = await owner.GetFromJsonAsync<List<AdministrableRequestInfo>>("/api/myprojects/share/requests/administrable", Json);
        // The owner sees the request with its project name and the edited memo; the requester has
        // nothing to administer.
        Assert.Equal(("Shared", "please, now"), (listed!.Single().ProjectName, listed.Single().Request.UserMemo));
        Assert.Empty((await requester.GetFromJsonAsync<List<AdministrableRequestInfo>>("/api/myprojects/share/requests/administrable", Json))!);
        // Approving or deleting a request as owner meets the licence gate.
        await AssertRefused(await owner.PostAsJsonAsync($"/api/myprojects/share/admin/{request.Id}/{(int)ProjectRole.ProjectReader}", "ok"), Licence);
        await AssertRefused(await owner.PostAsync($"/api/myprojects/share/admin/requests/{request.Id}/delete", null), Licence);

        (await requester.PostAsync($"/api/myprojects/share/requests/{request.Id}/cancel", null)).EnsureSuccessStatusCode();
        // After cancelling, the owner's list is empty, and withdrawing by token fails because no
        // request remains.
        Assert.Empty((await owner.GetFromJsonAsync<List<AdministrableRequestInfo>>("/api/myprojects/share/requests/administrable", Json))!);
        await AssertRefused(await requester.PostAsJsonAsync($"/api/myprojects/share/requests/{token}/false", "x"), "This project has not already been requested.");

        // The expiry is moved an hour into the past, so a new request is refused as expired.
        await StoreShare(DateTime.UtcNow - TimeSpan.FromHours(1));
        await AssertRefused(await requester.PostAsJsonAsync($"/api/myprojects/share/requests/{token}/true", "late"), "This project share has expired.");
    }
}
