/*
 * Tests facilities, layouts, layers, drawings, decorations and to-dos against the shared API host.
 * Each test works on a project made by NewSite, so tests don't see each other's features. Writes
 * replay a business object's steps inside a scope from Behind, which gives the program's scoped
 * services the project owner as current user; reads and refusals go through HTTP clients. Feature
 * edits go through Save, which runs the write gate's lock, read and merge and then Persist inside
 * one transaction. Commands go through Run, which logs their result so the save point, undo and
 * redo can find them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Api.Services.auth;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.Commands.Feature;
using Torridor.Business.DTO.Commands;

namespace Torridor.Tests;

/// <summary>
/// Facilities and layouts, layers, drawings, decorations and to-dos. Writes run behind the licence
/// gate through the program's own registered classes (the current user set on the HttpContext as
/// the JWT carries it); reads go over HTTP.
/// </summary>
[Collection("api")]
public class FacilityJobsTests(ApiFactory api)
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) match the API's JSON, so DTOs read
    /// back from routes bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the owner's signed-in client, the new project, the owner's user id for Behind, and the
    /// facility layer that every template uses.
    /// </summary>
    private record Site(HttpClient Client, Guid ProjectId, Guid UserId, Guid LayerId);

    /// <summary>A project added over HTTP by its owner (the administrator unless given), with one facility layer.</summary>
    private async Task<Site> NewSite(HttpClient? owner = null)
    {
        var admin = owner ?? await api.SignIn();
        // The project uses UTM metres and has one criterion, DESR. Every facility template below
        // uses DESR for its faces, categories, attributes and explosives.
        var added = await admin.PostAsJsonAsync("/api/myprojects/add", new
        {
            name = "Site " + Guid.NewGuid().ToString("N")[..8], description = "", srid = 32618,
            projectionDef = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs", wktGeographicOriginPoint = "POINT(-77 38.9)",
            criteria = new[] { new { criteria = "DESR", notes = "", maxNeq = 1000, searchDistance = 1000 } },
        });
        Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync());
        var project = await added.Content.ReadFromJsonAsync<ProjectDetailsDto>(Json);
        // The owner's id comes from CreatedByUserId, so Behind acts as whoever made the project:
        // the administrator or the given writer.
        var userId = project!.CreatedByUserId!.Value;
        using var scope = Behind(userId);
        // The layer is mapped from a LayerInfo, then given its id and project before it is added.
        var layer = Resolve<IMapper>(scope).Map<MapLayer>(new ProjectDetailsDto.LayerInfo { Name = "Layer 1", LayerType = MapLayerType.FacilityShapes, Visible = true });
        layer.Id = Guid.NewGuid();
        layer.HostProjectId = project.Id;
        Resolve<ITorridorRepository>(scope).Add(layer);
        await Resolve<ITorridorRepository>(scope).SaveChangesAsync();
        return new Site(admin, project.Id, userId, layer.Id);
    }

    /// <summary>A scope of the program's container whose current user is the given one.</summary>
    private IServiceScope Behind(Guid userId)
    {
        // Each call makes a new scope. The caller disposes it, which ends that user's services.
        var scope = api.Services.CreateScope();
        // The token is made as for sign-in, with the name "Tester" and the given user id. Its
        // claims become the context's user under AuthManager's scheme.
        var token = Resolve<AuthManager>(scope).CreateSecurityToken("Tester", userId);
        // Setting HttpContext on the accessor is how services in this scope find the current user.
        // RequestServices points at the same scope, so anything resolved from the context shares
        // its services.
        Resolve<IHttpContextAccessor>(scope).HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(token.Claims, AuthManager.AuthScheme)),
            RequestServices = scope.ServiceProvider,
        };
        return scope;
    }

    private static T Resolve<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Builds a 10 by 10 square starting at x, with one face on its bottom edge. For x = 100 the
    /// wkt is POLYGON((100 0, 110 0, 110 10, 100 10, 100 0)) and the face is LINESTRING(100 0, 110
    /// 0). Every part uses DESR; the category is AGM, capacity is 5, one HD1_1 explosive has neq
    /// 1000, and labelRotation is 45. A name in brackets is a template that is numbered on add.
    /// </summary>
    private static FeatureDetails Facility(Guid layerId, string name, double x) => new()
    {
        LayerId = layerId, Name = name, CustomStyle = new() { labelRotation = 45 }, wkt = $"POLYGON(({x} 0, {x + 10} 0, {x + 10} 10, {x} 10, {x} 0))",
        Cats = [new() { Criteria = "DESR", Cat = "AGM" }],
        Faces = [new() { Criteria = "DESR", FaceType = FeatureFace.FacilityFaceType.Default, Segment = 0, Included = true,
            FaceWkt = $"LINESTRING({x} 0, {x + 10} 0)" }],
        Attributes = [new() { Criteria = "DESR", Name = "capacity", Value = "5" }],
        Explosives = [new() { Criteria = "DESR", Name = "HD1_1", Attributes = [new() { Name = "neq", Value = "1000" }] }],
    };

    /// <summary>What FeatureBusinessObject.Add does after its Authorize call.</summary>
    private async Task<List<MapFeature>> AddFacilities(Site site, params FeatureDetails[] templates)
    {
        using var scope = Behind(site.UserId);
        var edit = Resolve<IFeatureEditService>(scope);
        // Layers are checked before any feature is added.
        edit.ValidateLayers(templates, site.ProjectId);
        // ToList runs AddRange's result before the save; the returned entities carry the names
        // given on add.
        var added = edit.AddRange(templates, site.ProjectId).ToList();
        await Resolve<ITorridorRepository>(scope).SaveChangesAsync();
        return added;
    }

    [Fact]
    public async Task FacilitiesAddedBehindTheGateAreReadOverHttp()
    {
        var site = await NewSite();
        var added = await AddFacilities(site, Facility(site.LayerId, "[Magazine]", 0), Facility(site.LayerId, "[Magazine]", 100));

        // Two "[Magazine]" templates get 001 and 002.
        Assert.Equal(["Magazine 001", "Magazine 002"], added.Select(f => f.Name));
        var read = await site.Client.GetFromJsonAsync<FeatureDetails>($"/api/mapfeatures/{site.ProjectId}/{added[0].Id}", Json);
        // Category and custom style survive the write and the HTTP read.
        Assert.Equal(("AGM", 45f), (read!.Cats.Single().Cat, read.CustomStyle!.labelRotation));
        Assert.Equal("1000", read.Explosives.Single().Attributes.Single().Value);
        var dash = await site.Client.GetFromJsonAsync<JsonElement>($"/api/mapfeatures/dash/{added[0].Id}");
        Assert.Equal("Magazine 001", dash.GetProperty("details").GetProperty("name").GetString());
        // With page size 1 and sort Feature | Descending, the first page holds Magazine 002, while
        // totalCount still counts both.
        var search = await site.Client.PostAsJsonAsync("/api/mapfeatures/search?Page=0&PageSize=1",
            new FeatureSearchParameters { ProjectId = site.ProjectId, SortOrder = FeatureSearchParameters.SortBy.Feature | FeatureSearchParameters.SortBy.Descending, Including = FeatureInclude.All }, Json);
        var page = await search.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        Assert.Equal("Magazine 002", page.GetProperty("items")[0].GetProperty("name").GetString());
        // Without paging values in the query, both features fit one page: pageCount is 1 and there
        // is no next page.
        var whole = await (await site.Client.PostAsJsonAsync("/api/mapfeatures/search", new FeatureSearchParameters { ProjectId = site.ProjectId }, Json)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((2, 1, false), (whole.GetProperty("items").GetArrayLength(), whole.GetProperty("pageCount").GetInt32(), whole.GetProperty("hasNextPage").GetBoolean()));
        // A new package for a facility names that facility as the sited feature.
        var package = await site.Client.GetFromJsonAsync<JsonElement>($"/api/packages/{added[0].Id}/new");
        Assert.Equal("Magazine 001", package.GetProperty("sitedFeature").GetProperty("name").GetString());
    }

    /// <summary>What FeatureBusinessObject.Update does after its Authorize call.</summary>
    private static async Task Persist(IServiceScope scope, Guid projectId, List<FeatureDetails> templates)
    {
        var edit = Resolve<IFeatureEditService>(scope);
        var repo = Resolve<ITorridorRepository>(scope);
        // Steps follow the order Update uses. First come the layer and relation checks and the
        // face batch over all templates. Then each feature is synced part by part and saved on its
        // own. Last, the batch is completed with every related feature id that the relation syncs
        // put in touched.
        edit.ValidateLayers(templates, projectId);
        edit.NormaliseAndValidateRelations(templates, projectId);
        var batch = edit.BeginFaceReconcile(templates, projectId);
        var touched = new HashSet<Guid>();
        foreach (var template in templates)
        {
            // Each feature is loaded with every include so the syncs see all its child rows. First
            // throws if a template's id is not stored.
            var feature = repo.Get<MapFeature>(edit.BuildIncludes(FeatureInclude.All).ToArray()).First(f => f.Id == template.Id);
            edit.SyncDetails(template, feature);
            edit.SyncFaces(template, feature);
            edit.SyncCats(template, feature);
            // Face activity is reconciled after that feature's faces and categories are synced.
            edit.ReconcileFaceActivity(batch, feature);
            edit.SyncAttributes(template, feature);
            edit.SyncExplosives(template, feature);
            edit.SyncRelationsAsPes(template, feature, touched);
            edit.SyncRelationsAsEs(template, feature, touched);
            edit.SyncOperatingLineAssignments(template, feature);
            // Saving inside the loop writes each feature before the next one is loaded.
            await repo.SaveChangesAsync();
        }
        // An empty template list, as when the gate drops a deleted feature, skips the loop; the
        // batch is still opened and completed.
        await edit.CompleteFaceReconcile(batch, touched);
    }

    /// <summary>UpdateFeaturesCommand.Save's merge: the write gate in a transaction, then the update.</summary>
    private async Task<GateResult> Save(Site site, List<FeatureEdit> edits, List<ConflictResolution>? resolutions = null)
    {
        using var scope = Behind(site.UserId);
        var repo = Resolve<ITorridorRepository>(scope);
        // The gate and the update share this transaction. A conflict thrown by LockReadMerge
        // leaves it uncommitted, so nothing from this save is stored.
        using var transaction = repo.BeginTransaction("do-save-features");
        // MergeScope.Full merges the whole feature. Resolutions default to none, so in these tests
        // every clash throws a TorridorConflictException.
        var gate = await Resolve<IFeatureWriteGate>(scope).LockReadMerge(site.ProjectId, edits, MergeScope.Full, resolutions ?? []);
        await Persist(scope, site.ProjectId, gate.Merged);
        await transaction.CommitAsync();
        // The gate result is returned so callers can inspect Merged, which is empty once a deleted
        // feature is dropped.
        return gate;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so checks for a missing feature use
    /// GetAsync instead.
    /// </summary>
    private Task<FeatureDetails?> Read(Site site, Guid id) =>
        site.Client.GetFromJsonAsync<FeatureDetails>($"/api/mapfeatures/{site.ProjectId}/{id}", Json);

    [Fact]
    public async Task ASavedEditMergesWithAConcurrentOneAndAClashIsReportedUntilAnswered()
    {
        var site = await NewSite();
        var id = (await AddFacilities(site, Facility(site.LayerId, "Store", 0))).Single().Id;
        // baseCopy is the state both edits start from; the merge compares each side against it.
        var baseCopy = (await Read(site, id))!;

        var theirs = (await Read(site, id))!;
        theirs.Notes = "theirs";
        theirs.Description = "theirs";
        // Theirs changes the notes and description and removes every face, and it is saved first
        // with no clash.
        theirs.Faces = [];
        await Save(site, [new() { Feature = theirs, Base = baseCopy }]);

        // Mine is read after their save, so it already has no faces. Setting Notes back to the
        // base value makes notes unchanged on mine's side, so theirs wins them; the label is
        // changed only by mine.
        var mine = (await Read(site, id))!;
        mine.Notes = baseCopy.Notes;
        mine.Description = "mine";
        mine.LabelText = "label";
        // The description changed differently on both sides, so the save throws with exactly one
        // item keyed "description", and the stored description stays "theirs".
        var clash = await Assert.ThrowsAsync<TorridorConflictException>(() => Save(site, [new() { Feature = mine, Base = baseCopy }]));
        Assert.Equal(TorridorConflictException.FeatureConflictCode, clash.Code);
        var item = clash.Details!.Conflicts.Single().Items.Single();
        Assert.Equal("description", item.Key);
        Assert.Equal("theirs", (await Read(site, id))!.Description);

        // Answering that item with Take "mine", and echoing its Theirs value, lets the same edit
        // through.
        await Save(site, [new() { Feature = mine, Base = baseCopy }],
            [new() { FeatureId = id, Key = item.Key, Take = "mine", Theirs = item.Theirs }]);
        var saved = (await Read(site, id))!;
        // The description comes from mine, the notes from theirs, the label from mine, and the
        // faces stay removed.
        Assert.Equal(("mine", "theirs", "label"), (saved.Description, saved.Notes, saved.LabelText));
        Assert.Empty(saved.Faces);
    }

    /// <summary>Runs a command as CommandBo.DoAuthorizedCommand does after its Authorize call.</summary>
    private async Task<T> Run<T>(Site site, Func<IServiceScope, Task<CommandResult<T>>> command)
    {
        using var scope = Behind(site.UserId);
        var result = await command(scope);
        // Logging the result records the command, so the savePoint route reports it and undo and
        // redo can find it by id.
        await Resolve<ICommandService>(scope).LogCommandResult(result);
        return result.Result;
    }

    private async Task<SavePoint> History(Site site, Func<ICommandService, Guid, Task<SavePoint>> step, Guid commandId)
    {
        using var scope = Behind(site.UserId);
        // Undo and redo are called directly on ICommandService with the command id and the site's
        // project.
        return await step(Resolve<ICommandService>(scope), commandId);
    }

    [Fact]
    public async Task LayoutsAreEditedListedDeletedAndTheDeleteUndoneAndRedone()
    {
        var site = await NewSite();
        var member = (await AddFacilities(site, Facility(site.LayerId, "Pad", 0))).Single();
        var layoutId = Guid.NewGuid();
        using (var scope = Behind(site.UserId))
        {
            var repo = Resolve<ITorridorRepository>(scope);
            // The layout is stored first; the facility is pointed at it in a second save.
            repo.Add(new Layout { Id = layoutId, HostProjectId = site.ProjectId, Kind = "grid", Name = "Row A", Spec = "{\"rows\":1}" });
            await repo.SaveChangesAsync();
            repo.Get<MapFeature>().First(f => f.Id == member.Id).LayoutId = layoutId;
            await repo.SaveChangesAsync();
        }

        // The edit trims the name: " Row B " comes back as "Row B".
        var edited = await Run(site, scope => Resolve<IEditLayoutCommand>(scope).Do(
            new EditLayoutRequest { LayoutId = layoutId, Kind = "grid", Name = " Row B ", Spec = "{\"rows\":2}", Edits = [] }, site.ProjectId));
        Assert.Equal("Row B", edited.Layout.Name);
        var layouts = await site.Client.GetFromJsonAsync<List<LayoutListItem>>($"/api/mapfeatures/layouts/{site.ProjectId}", Json);
        // The list counts the one facility that points at the layout.
        Assert.Equal(("Row B", 1), (layouts!.Single().Name, layouts.Single().MemberCount));

        var deleted = await Run(site, scope => Resolve<IDeleteLayoutCommand>(scope).Do(layoutId, site.ProjectId));
        // Delete reports the facility that lost its layout.
        Assert.Equal([member.Id], deleted.MemberIds);
        var point = await site.Client.GetFromJsonAsync<SavePoint>($"/api/commands/{site.ProjectId}/savePoint", Json);
        // The logged command is named after the layout's name at the time of the delete.
        Assert.Equal("Delete layout \"Row B\"", point!.LastCommand!.Name);
        Assert.Empty(await site.Client.GetFromJsonAsync<List<LayoutListItem>>($"/api/mapfeatures/layouts/{site.ProjectId}", Json) ?? []);
        Assert.Null((await Read(site, member.Id))!.LayoutId);

        // Undo brings back the layout with its edited kind, name and spec and points the facility
        // at it again. The undone command becomes the only next command.
        var undone = await History(site, (commands, id) => commands.UndoLastCommand(id, site.ProjectId), point.LastCommand.Id);
        var layout = await site.Client.GetFromJsonAsync<LayoutDetails>($"/api/mapfeatures/layout/{site.ProjectId}/{layoutId}", Json);
        Assert.Equal(("grid", "Row B", "{\"rows\":2}"), (layout!.Kind, layout.Name, layout.Spec));
        Assert.Equal(layoutId, (await Read(site, member.Id))!.LayoutId);
        Assert.Equal(point.LastCommand.Id, undone.NextCommands!.Single().Id);
        // Undoing the same command a second time is refused with a TorridorValidationException.
        await Assert.ThrowsAsync<TorridorValidationException>(() => History(site, (commands, id) => commands.UndoLastCommand(id, site.ProjectId), point.LastCommand.Id));

        // Redo makes it the last command again and clears the facility's layout once more.
        var redone = await History(site, (commands, id) => commands.RedoNextCommand(id, site.ProjectId), point.LastCommand.Id);
        Assert.Equal(point.LastCommand.Id, redone.LastCommand!.Id);
        Assert.Null((await Read(site, member.Id))!.LayoutId);
    }

    [Fact]
    public async Task DeletingAFacilityDropsItsRelationsAndToDosAndReportsItsPartners()
    {
        var site = await NewSite();
        var es = (await AddFacilities(site, Facility(site.LayerId, "Office", 100))).Single();
        var pes = Facility(site.LayerId, "Magazine", 0);
        // The relation is given on the magazine's side only; once added, it also shows on the
        // office as a relation where the office is the ES.
        pes.RelationsAsPes = [new() { Name = "R", Criteria = "DESR", Value = "related", OtherFeatureId = es.Id }];
        var pesId = (await AddFacilities(site, pes)).Single().Id;
        Assert.Single((await Read(site, es.Id))!.RelationsAsEs);
        var touched = new HashSet<Guid>();
        using (var scope = Behind(site.UserId))
        {
            var repo = Resolve<ITorridorRepository>(scope);
            // A to-do on the magazine is stored before the delete.
            repo.Add(new TodoItem { Id = Guid.NewGuid(), HostProjectId = site.ProjectId, FeatureId = pesId, Note = "Check", Status = "Open", CreatedTimestamp = DateTime.UtcNow });
            await repo.SaveChangesAsync();
            // RemoveRange puts the office, its relation partner, in touched. No further save is
            // made in this scope before the HTTP reads.
            Resolve<IFeatureEditService>(scope).RemoveRange([pesId], touched);
        }

        Assert.Equal([es.Id], touched);
        // The deleted facility's route answers 400, the office keeps no relation to it, and the
        // magazine's to-do is gone from the project list.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Client.GetAsync($"/api/mapfeatures/{site.ProjectId}/{pesId}")).StatusCode);
        Assert.Empty((await Read(site, es.Id))!.RelationsAsEs);
        Assert.Empty(await site.Client.GetFromJsonAsync<List<TodoItemInfo>>($"/api/todos/list/{site.ProjectId}", Json) ?? []);
    }

    [Fact]
    public async Task TemplateNamesNumberPastTheNamesAlreadyInTheProject()
    {
        var site = await NewSite();
        await AddFacilities(site, Facility(site.LayerId, "Igloo 002", 0));
        var added = await AddFacilities(site, Facility(site.LayerId, "[Igloo]", 20), Facility(site.LayerId, "[Igloo]", 40), Facility(site.LayerId, "[Igloo]", 60));
        // Igloo 002 already exists, so three "[Igloo]" templates take the free numbers: 001, then
        // 003 and 004, skipping 002.
        Assert.Equal(["Igloo 001", "Igloo 003", "Igloo 004"], added.Select(f => f.Name));
    }

    [Fact]
    public async Task MergeRulesRaiseRowRelationShapeAndDeletionConflicts()
    {
        var site = await NewSite();
        var es = (await AddFacilities(site, Facility(site.LayerId, "Office", 100))).Single().Id;
        var template = Facility(site.LayerId, "Magazine", 0);
        // The magazine starts with capacity 5 and one relation to the office, valued "unrelated".
        template.RelationsAsPes = [new() { Name = "R", Criteria = "DESR", Value = "unrelated", OtherFeatureId = es }];
        var id = (await AddFacilities(site, template)).Single().Id;
        var baseCopy = (await Read(site, id))!;

        // Both sides start from JSON copies of the base, so editing one never changes baseCopy.
        var theirs = Copy(baseCopy);
        theirs.Attributes[0].Value = "7";
        theirs.Attributes.Add(new() { Criteria = "DESR", Name = "height", Value = "4" });
        theirs.RelationsAsPes[0].Value = "related";
        // Theirs sets capacity to 7, adds height 4, sets the relation to "related", widens the
        // square to 12, and is saved.
        theirs.wkt = "POLYGON((0 0, 12 0, 12 10, 0 10, 0 0))";
        await Save(site, [new() { Feature = theirs, Base = baseCopy }]);

        var mine = Copy(baseCopy);
        mine.Attributes[0].Value = "9";
        mine.Attributes.Add(new() { Criteria = "DESR", Name = "height", Value = "3" });
        mine.RelationsAsPes[0].Value = "other";
        mine.Cats[0].Cat = "OPB";
        // Mine sets capacity to 9, adds height 3, sets the relation to "other" and the category to
        // OPB, and leaves the shape as in the base.
        var clash = await Assert.ThrowsAsync<TorridorConflictException>(() => Save(site, [new() { Feature = mine, Base = baseCopy }]));
        var keys = clash.Details!.Conflicts.Single().Items.Select(i => i.Key).Order().ToList();
        // Four keys come back: the existing attribute and relation rows by id, the height row
        // added on both sides by criterion and name, and shape.
        Assert.Equal(new[] { "attribute:" + baseCopy.Attributes[0].Id, "attribute:DESR/height", "relation:" + baseCopy.RelationsAsPes[0].Id, "shape" }.Order(), keys);

        // Each answer settles its unit: theirs keeps the stored value, mine takes the edit.
        var answers = clash.Details.Conflicts.Single().Items.Select(i => new ConflictResolution
            { FeatureId = id, Key = i.Key, Theirs = i.Theirs, Take = i.Key == "shape" ? "theirs" : "mine" }).ToList();
        // The answers take theirs for shape and mine for the rest, each echoing the item's Theirs
        // value.
        await Save(site, [new() { Feature = mine, Base = baseCopy }], answers);
        var saved = (await Read(site, id))!;
        // Mine's attribute values and relation value are kept, and the shape keeps theirs' width
        // of 12. The category reads back as AGM, not mine's OPB.
        Assert.Equal(["capacity=9", "height=3"], saved.Attributes.Select(a => $"{a.Name}={a.Value}").Order());
        Assert.Equal(("other", "AGM"), (saved.RelationsAsPes[0].Value, saved.Cats[0].Cat));
        Assert.Contains("12 0", saved.wkt);

        using (var scope = Behind(site.UserId))
            Resolve<IFeatureEditService>(scope).RemoveRange([id]);
        var gone = await Assert.ThrowsAsync<TorridorConflictException>(() => Save(site, [new() { Feature = mine, Base = baseCopy }]));
        var deleted = gone.Details!.Conflicts.Single();
        // A deleted feature reports one conflict marked Deleted, named as stored, with the single
        // key "deleted".
        Assert.True(deleted.Deleted);
        Assert.Equal(("deleted", "Magazine"), (deleted.Items.Single().Key, deleted.FeatureName));
        // Answering theirs for "deleted" drops the edit, so Merged is empty and Persist writes
        // nothing.
        var dropped = await Save(site, [new() { Feature = mine, Base = baseCopy }],
            [new() { FeatureId = id, Key = "deleted", Take = "theirs", Theirs = deleted.Items.Single().Theirs }]);
        Assert.Empty(dropped.Merged);
    }

    /// <summary>
    /// A JSON round trip gives an independent deep copy. Both calls use the default options, so the
    /// copy reads back what was written.
    /// </summary>
    private static FeatureDetails Copy(FeatureDetails f) => JsonSerializer.Deserialize<FeatureDetails>(JsonSerializer.Serialize(f))!;

    [Fact]
    public async Task LayersAreListedDetailedDrawnUpdatedAndRemovedWithTheirFacilities()
    {
        var site = await NewSite();
        var facility = (await AddFacilities(site, Facility(site.LayerId, "Magazine", 0))).Single();
        using (var scope = Behind(site.UserId))
        {
            // The next style for a facility layer labels features by the name field.
            var style = Resolve<ILayerBo>(scope).GetNextLayerStyle(site.ProjectId, MapLayerType.FacilityShapes);
            Assert.Equal("name", style.labelField);
            var repo = Resolve<ITorridorRepository>(scope);
            // Mapping a LayerInfo onto the stored layer renames it and sets display order 3 and
            // the style JSON; the same repository saves it.
            Resolve<IMapper>(scope).Map(new ProjectDetailsDto.LayerInfo { Id = site.LayerId, Name = "Magazines", LayerType = MapLayerType.FacilityShapes, Styles = style.ToJson(), DisplayOrder = 3 },
                repo.Get<MapLayer>().First(l => l.Id == site.LayerId));
            await repo.SaveChangesAsync();
        }

        var layers = await site.Client.GetFromJsonAsync<List<ProjectDetailsDto.LayerInfo>>($"/api/layers/{site.ProjectId}/projectList", Json);
        Assert.Equal(("Magazines", 3), (layers!.Single().Name, layers.Single().DisplayOrder));
        var details = await site.Client.GetFromJsonAsync<ProjectDetailsDto.LayerInfo>($"/api/layers/{site.LayerId}/details", Json);
        Assert.Contains("#", details!.Styles);
        var graphics = await site.Client.GetFromJsonAsync<JsonElement>($"/api/layers/{site.LayerId}/graphics/feature");
        Assert.Equal(facility.Id, graphics[0].GetProperty("id").GetGuid());
        Assert.StartsWith("POLYGON", graphics[0].GetProperty("shapeWkt").GetString());

        using (var scope = Behind(site.UserId))
        {
            var repo = Resolve<ITorridorRepository>(scope);
            // RemoveLayer runs before the layer row is deleted and saved. Afterwards the layer
            // list is empty and the facility's route answers 400.
            Resolve<IFeatureEditService>(scope).RemoveLayer(site.LayerId);
            repo.Delete(repo.Get<MapLayer>().Where(l => l.Id == site.LayerId));
            await repo.SaveChangesAsync();
        }
        Assert.Empty(await site.Client.GetFromJsonAsync<List<ProjectDetailsDto.LayerInfo>>($"/api/layers/{site.ProjectId}/projectList", Json) ?? []);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Client.GetAsync($"/api/mapfeatures/{site.ProjectId}/{facility.Id}")).StatusCode);
    }

    [Fact]
    public async Task DrawingsDecorationsAndToDosAreStoredAsTheirBosMapThemAndReadOverHttp()
    {
        var site = await NewSite();
        Guid drawingId, decorationId;
        using (var scope = Behind(site.UserId))
        {
            var mapper = Resolve<IMapper>(scope);
            var repo = Resolve<ITorridorRepository>(scope);
            var names = Resolve<IEntityNameGenerator>(scope);
            // The drawing is mapped from a DrawingInfo with one custom graphic, then given its
            // project.
            var drawing = mapper.Map<Drawing>(new DrawingInfo { Id = Guid.NewGuid(), Name = "Drawing 1", Visible = true, CreationDate = DateTime.UtcNow,
                CustomGraphics = [new() { Id = "a", ShapeWkt = "POINT(1 2)", Visible = true }] });
            drawing.HostProjectId = site.ProjectId;
            drawingId = repo.Add(drawing).Id;
            var decoration = mapper.Map<Decoration>(new DecorationInfo { Id = Guid.NewGuid(), Name = "[Bookmark]", DecorationType = DecorationType.Bookmark, Date = DateTime.UtcNow, ShapeWkt = "POINT(3 4)" });
            decoration.HostProjectId = site.ProjectId;
            // "[Bookmark]" is a name template. Its token, together with the project's decoration
            // names read before this one is added, gives "Bookmark 1".
            Assert.True(names.IsEntityNameTemplate(decoration.Name, out var token));
            decoration.Name = names.GetNextEntityName(token, repo.Get<Decoration>().Where(d => d.HostProjectId == site.ProjectId).Select(d => d.Name).OrderBy(n => n), "0");
            decorationId = repo.Add(decoration).Id;
            repo.Add(new TodoItem { Id = Guid.NewGuid(), HostProjectId = site.ProjectId, Note = "Fence", Status = "Open", CreatedTimestamp = DateTime.UtcNow });
            await repo.SaveChangesAsync();
            // Mapping again with name "Drawing 2", hidden, and no custom graphics replaces the
            // stored values; the details read afterwards shows no graphics.
            mapper.Map(new DrawingInfo { Id = drawingId, Name = "Drawing 2", Visible = false }, repo.Get<Drawing>().First(d => d.Id == drawingId));
            await repo.SaveChangesAsync();
        }

        var drawings = await site.Client.GetFromJsonAsync<List<DrawingInfo>>($"/api/drawings/list/{site.ProjectId}", Json);
        Assert.Equal(("Drawing 2", false), (drawings!.Single().Name, drawings.Single().Visible));
        var drawn = await site.Client.GetFromJsonAsync<DrawingInfo>($"/api/drawings/details/{drawingId}", Json);
        Assert.Empty(drawn!.CustomGraphics);
        // The type filter takes DecorationType's int value: All returns the bookmark, Measurement
        // returns nothing.
        var decorations = await site.Client.GetFromJsonAsync<List<DecorationInfo>>($"/api/decorations/get/{site.ProjectId}/{(int)DecorationType.All}", Json);
        Assert.Equal((decorationId, "Bookmark 1"), (decorations!.Single().Id, decorations.Single().Name));
        Assert.Empty(await site.Client.GetFromJsonAsync<List<DecorationInfo>>($"/api/decorations/get/{site.ProjectId}/{(int)DecorationType.Measurement}", Json) ?? []);
        var todos = await site.Client.GetFromJsonAsync<List<TodoItemInfo>>($"/api/todos/list/{site.ProjectId}", Json);
        // The to-do's id comes from the list; the get route then returns its note and status.
        var todo = await site.Client.GetFromJsonAsync<TodoItemInfo>($"/api/todos/get/{todos!.Single().Id}", Json);
        Assert.Equal(("Fence", "Open"), (todo!.Note, todo.Status));
    }

    [Fact]
    public async Task WritesOfAnUnlicensedWriterAreRefusedWithTheLicenceMessage()
    {
        // Adds a writer with reader, writer and admin project roles but no licence. The name
        // suffix keeps it unique in the shared database.
        var writer = await new ApiStartTests(api).AddUser(await api.SignIn(), "writer" + Guid.NewGuid().ToString("N")[..6],
            SystemRole.ProjectReader | SystemRole.ProjectWriter | SystemRole.ProjectAdmin);
        // Creating the project over HTTP and adding the layer behind the gate still succeed for
        // this writer.
        var site = await NewSite(writer);
        var layoutId = Guid.NewGuid();
        using (var scope = Behind(site.UserId))
        {
            Resolve<ITorridorRepository>(scope).Add(new Layout { Id = layoutId, HostProjectId = site.ProjectId, Kind = "grid", Name = "A", Spec = "{}" });
            await Resolve<ITorridorRepository>(scope).SaveChangesAsync();
        }
        // Deleting a layout through Run logs a command, and the undo route below needs its id.
        await Run(site, scope => Resolve<IDeleteLayoutCommand>(scope).Do(layoutId, site.ProjectId));
        var command = (await writer.GetFromJsonAsync<SavePoint>($"/api/commands/{site.ProjectId}/savePoint", Json))!.LastCommand!.Id;

        // One POST per write route, each with a small body in the shape that route takes; the
        // toggle route takes a bare false.
        var writes = new (string Route, object Body)[]
        {
            ($"/api/mapfeatures/add/{site.ProjectId}", new[] { Facility(site.LayerId, "Shed", 0) }),
            ($"/api/mapfeatures/save/{site.ProjectId}", new { edits = Array.Empty<object>() }),
            ($"/api/mapfeatures/delete-layout/{site.ProjectId}/{layoutId}", new { }),
            ($"/api/commands/{command}/undo", new { }),
            ($"/api/layers/{site.ProjectId}/add", new { layer = new { name = "L" } }),
            ($"/api/layers/{site.LayerId}/toggle", false),
            ($"/api/drawings/add/{site.ProjectId}", new[] { new { name = "D" } }),
            ($"/api/decorations/add/{site.ProjectId}", new[] { new { name = "B" } }),
            ($"/api/todos/add/{site.ProjectId}", new { note = "T" }),
        };
        foreach (var (route, body) in writes)
        {
            var refused = await writer.PostAsJsonAsync(route, body, Json);
            // Every write gets 403, and the error field of the JSON body carries the licence
            // message.
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("A valid license is required for editing.", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task AProjectReaderReadsAndANonMemberIsRefused()
    {
        var site = await NewSite();
        var facility = (await AddFacilities(site, Facility(site.LayerId, "Magazine", 0))).Single();
        var starter = new ApiStartTests(api);
        var admin = await api.SignIn();
        var reader = await starter.AddUser(admin, "reader" + Guid.NewGuid().ToString("N")[..6], SystemRole.ProjectReader);
        var outsider = await starter.AddUser(admin, "outsider" + Guid.NewGuid().ToString("N")[..6], SystemRole.ProjectReader);
        // The reader's user id comes from its own details route.
        var readerId = (await reader.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("id").GetGuid();
        using (var scope = Behind(site.UserId))
        {
            var repo = Resolve<ITorridorRepository>(scope);
            // Only the reader becomes a project member, as ProjectReader; the outsider has the
            // same system role but no membership.
            repo.Add(new ProjectUser { Id = Guid.NewGuid(), ProjectId = site.ProjectId, UserId = readerId, Role = ProjectRole.ProjectReader });
            await repo.SaveChangesAsync();
        }

        var reads = new[] { $"/api/mapfeatures/{site.ProjectId}/{facility.Id}", $"/api/mapfeatures/dash/{facility.Id}", $"/api/layers/{site.ProjectId}/projectList",
            $"/api/mapfeatures/layouts/{site.ProjectId}", $"/api/commands/{site.ProjectId}/savePoint", $"/api/drawings/list/{site.ProjectId}",
            $"/api/todos/list/{site.ProjectId}", $"/api/packages/{facility.Id}/new" };
        foreach (var route in reads)
        {
            // Each read route answers 200 for the member and 403 for the outsider.
            Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync(route)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync(route)).StatusCode);
        }
    }
}
