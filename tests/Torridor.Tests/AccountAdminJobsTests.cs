/*
 * Integration tests that drive the API over HTTP and SignalR through ApiFactory's clients. They
 * cover registration approval, Active Directory sign-in, account settings, administration of
 * users, customers, projects, licences and single sign-on, and hub notifications. LdapStubProcess
 * is a class fixture: it starts the LDAP stub as a child process on a free loopback port and
 * returns only once that port accepts connections. Test names begin with "acct", so assertions can
 * filter out rows other tests leave behind. AddUser, AddProject, Pending and Post wrap the admin
 * routes, and Post fails the test with the response body on any non-success status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Torridor.Business.DomainEntities;

namespace Torridor.Tests;

/// <summary>The LDAP stand-in (stubs/Ldap, users from its users.json) as a child process on a free port.</summary>
public sealed class LdapStubProcess : IDisposable
{
    /// <summary>
    /// Loopback port the stub listens on, also given to SSO rows and test requests so the API
    /// reaches it.
    /// </summary>
    public int Port { get; }
    /// <summary>
    /// Child process running the stub; killed in Dispose.
    /// </summary>
    private readonly Process process;

    /// <summary>
    /// Derives the build configuration from the test output path and finds the repository root by
    /// walking up to Torridor.slnx. For example, .../Torridor.Tests/bin/Debug/net10.0 gives
    /// "Debug".
    /// </summary>
    public LdapStubProcess()
    {
        var bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var configuration = Path.GetFileName(Path.GetDirectoryName(bin))!;
        var root = bin;
        while (!File.Exists(Path.Combine(root, "Torridor.slnx"))) root = Path.GetDirectoryName(root)!;
        // Binding to port 0 lets the OS assign a free port. The listener is stopped right away so
        // the stub can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Runs the stub's DLL from the same configuration's bin folder without building it first,
        // so the stub must already be built. The path is quoted in case it contains spaces.
        process = Process.Start("dotnet", $"\"{Path.Combine(root, "stubs", "Ldap", "bin", configuration, "net10.0", "LdapStub.dll")}\" --port {Port}");
        // Probes the port every 100 ms. A successful connection returns from the constructor. The
        // exception filter stops catching at the hundredth try, so after about ten seconds of
        // refusals the SocketException escapes and the fixture fails.
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kills the stub so it does not outlive the test class.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>
/// ApiFactory comes from the "api" collection and LdapStubProcess from the class fixture, so one
/// stub process serves every test in this class.
/// </summary>
[Collection("api")]
public class AccountAdminJobsTests(ApiFactory api, LdapStubProcess ldap) : IClassFixture<LdapStubProcess>
{
    /// <summary>
    /// PROJ definition of UTM zone 18 on WGS84 in metres, sent with srid 32618 when AddProject
    /// creates a project.
    /// </summary>
    private const string Metres = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs";

    [Fact]
    public async Task NoAuthRegistrationsAreApprovedOrRejectedAndOnlyActiveUsersSignIn()
    {
        var admin = await api.SignIn();
        var anonymous = api.CreateClient();
        // The anonymous route reports both login kinds as one flags value.
        Assert.Equal(UserLoginType.NoAuth | UserLoginType.ActiveDirectory, await anonymous.GetFromJsonAsync<UserLoginType>("/account/supportedLogins"));
        foreach (var name in new[] { "acctone", "accttwo", "acctthree", "acctfour" })
            (await anonymous.PostAsJsonAsync("/account/RegisterNoAuth/", new { handle = name, email = $"{name}@example.com", idToken = name, organization = "Acme" })).EnsureSuccessStatusCode();
        // The handle and email differ from the first registration but the idToken repeats, so the
        // refusal comes from the idToken.
        var again = await anonymous.PostAsJsonAsync("/account/RegisterNoAuth/", new { handle = "x", email = "x@example.com", idToken = "acctone", organization = "Acme" });
        Assert.Equal("This login is already registered with this system for approval.", await again.Content.ReadAsStringAsync());

        // Keyed by handle. ToDictionary throws on a repeated handle, so this relies on each
        // pending handle being unique.
        var pending = (await Pending(admin)).ToDictionary(r => r.GetProperty("handle").GetString()!);
        // The single-approval route takes the whole pending request, while the bulk approve and
        // reject routes take only ids.
        Guid Id(string name) => pending[name].GetProperty("id").GetGuid();
        (await admin.PostAsJsonAsync("/api/admin/registrations/approve/one/2", pending["acctone"])).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/admin/registrations/approve/2", new[] { Id("accttwo"), Id("acctthree") })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/admin/registrations/reject", new[] { Id("acctfour") })).EnsureSuccessStatusCode();

        // Both approved and rejected requests leave the pending list.
        Assert.DoesNotContain(await Pending(admin), r => r.GetProperty("handle").GetString()!.StartsWith("acct"));
        await api.SignIn("accttwo");
        await api.SignIn("acctthree");
        // The rejected registration cannot log in, and the answer is 400 rather than 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/account/loginNoAuth", new { name = "acctfour" })).StatusCode);
        // Toggling a user off blocks its NoAuth login, and toggling it back on restores it without
        // re-registering.
        var one = await api.SignIn("acctone");
        var id = (await one.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("id").GetGuid();
        (await admin.PostAsync($"/api/admin/users/toggle/{id}/off", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/account/loginNoAuth", new { name = "acctone" })).StatusCode);
        (await admin.PostAsync($"/api/admin/users/toggle/{id}/on", null)).EnsureSuccessStatusCode();
        await api.SignIn("acctone");
    }

    [Fact]
    public async Task ActiveDirectoryUsersRegisterAndSignInThroughTheDirectoryOfTheirDomain()
    {
        var admin = await api.SignIn();
        var anonymous = await ExampleDirectory(admin);
        // The domain in the query is mixed-case, so the match to the example.com row ignores case.
        // The answer also carries the stub's port from that row.
        var lookup = await anonymous.GetFromJsonAsync<JsonElement>("/api/account/sso/lookup?email=alice@Example.com");
        Assert.True(lookup.GetProperty("found").GetBoolean());
        Assert.Equal(ldap.Port, lookup.GetProperty("ldapPort").GetInt32());

        (await anonymous.PostAsJsonAsync("/account/registerAD", new { email = "alice@example.com", password = "Passw0rd!", handle = "Alice", organization = "Example" })).EnsureSuccessStatusCode();
        var alice = new { email = "alice@example.com", password = "Passw0rd!" };
        // Registration alone does not allow login: the directory accepts the password, but the
        // account is still pending.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/account/loginAD", alice)).StatusCode);
        // The stored idToken is a fixed identifier from the directory rather than the email
        // address.
        var request = (await Pending(admin)).Single(r => r.GetProperty("loginType").GetInt32() == (int)UserLoginType.ActiveDirectory);
        Assert.Equal("6f1c2b3a-4d5e-4f60-8a7b-9c0d1e2f3a4b", request.GetProperty("idToken").GetString());
        (await admin.PostAsJsonAsync("/api/admin/registrations/approve/one/2", request)).EnsureSuccessStatusCode();

        var login = await anonymous.PostAsJsonAsync("/account/loginAD", alice);
        login.EnsureSuccessStatusCode();
        // The bearer token from the login response is attached to the anonymous client, which then
        // reads Alice's details as her.
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("bearerToken").GetString();
        anonymous.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Equal("Alice", (await anonymous.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("name").GetString());
    }

    /// <summary>
    /// Each row maps one directory outcome to the exact 400 text returned. The last row's domain
    /// has no SSO row at all.
    /// </summary>
    [Theory]
    [InlineData("alice@example.com", "wrong", "Invalid email or password.")]
    [InlineData("bob@example.com", "Passw0rd!", "Account is disabled.")]
    [InlineData("carol@example.com", "Passw0rd!", "Account is locked.")]
    [InlineData("dave@example.com", "Passw0rd!", "Password has expired.")]
    [InlineData("alice@unknown.test", "Passw0rd!", "LDAP server is not configured.")]
    public async Task DirectoryRefusalsAreAnsweredAsLdapProviderMapsThem(string email, string password, string answer)
    {
        // ExampleDirectory makes sure the example.com row exists whichever test runs first.
        var anonymous = await ExampleDirectory(await api.SignIn());

        var login = await anonymous.PostAsJsonAsync("/account/loginAD", new { email, password });

        Assert.Equal(HttpStatusCode.BadRequest, login.StatusCode);
        Assert.Equal(answer, await login.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task MyAccountShowsAndUpdatesDetailsPreferencesLicenceAndBasemaps()
    {
        var (me, _) = await AddUser(await api.SignIn(), "acctme", SystemRole.ProjectReader);
        // Reading details as a JsonObject and posting it back changes only the email and resends
        // every other field unchanged.
        var details = (await me.GetFromJsonAsync<JsonObject>("/api/user/details"))!;
        details["email"] = "me@example.org";
        (await me.PostAsJsonAsync("/api/user/update", details)).EnsureSuccessStatusCode();
        Assert.Equal("me@example.org", (await me.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("email").GetString());

        (await me.PostAsJsonAsync("/api/user/preferences/general/update", new { schemaVersion = 1, document = new { theme = "dark" } })).EnsureSuccessStatusCode();
        var sections = (await me.GetFromJsonAsync<JsonElement>("/api/user/preferences")).GetProperty("sections");
        Assert.Equal("dark", sections.GetProperty("general").GetProperty("document").GetProperty("theme").GetString());
        // A 140,000-character document is refused with 413, so the section size limit lies below
        // that.
        var tooBig = await me.PostAsJsonAsync("/api/user/preferences/general/update", new { schemaVersion = 1, document = new { big = new string('x', 140_000) } });
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooBig.StatusCode);
        // Reset answers 204 and removes the section entirely, so it is absent rather than empty
        // afterwards.
        Assert.Equal(HttpStatusCode.NoContent, (await me.PostAsync("/api/user/preferences/general/reset", null)).StatusCode);
        Assert.False((await me.GetFromJsonAsync<JsonElement>("/api/user/preferences")).GetProperty("sections").TryGetProperty("general", out _));
        // Section names are checked: an unknown one is a 400, not a new section.
        Assert.Equal(HttpStatusCode.BadRequest, (await me.PostAsJsonAsync("/api/user/preferences/nosuch/update", new { schemaVersion = 1, document = new { } })).StatusCode);

        // A user with no licence gets 204 rather than an empty body.
        Assert.Equal(HttpStatusCode.NoContent, (await me.GetAsync("/api/user/license")).StatusCode);
        Assert.Contains(await me.GetFromJsonAsync<JsonElement[]>("/api/basemaps/user"), b => b.GetProperty("name").GetString() == "Open Streetmap");
        // The new user's default basemap is id 1.
        Assert.Equal(1, (await me.GetFromJsonAsync<JsonElement>("/api/basemaps/userdefault")).GetProperty("basemapId").GetInt32());
        Assert.Equal("", (await api.CreateClient().GetFromJsonAsync<JsonElement>("/api/config/auth")).GetProperty("googleClientId").GetString());
        // Auth configuration is readable without signing in, while map keys need a signed-in
        // client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("/api/config/mapkeys")).StatusCode);
        (await me.GetAsync("/api/config/mapkeys")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task AdministratorsListAddUpdateToggleAndDeleteUsers()
    {
        var admin = await api.SignIn();
        var (_, id) = await AddUser(admin, "acctuser", SystemRole.ProjectReader);
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/users"), u => u.GetProperty("id").GetGuid() == id);

        // Posting back the full details record changes only the name.
        var details = (await admin.GetFromJsonAsync<JsonObject>($"/api/admin/users/details/{id}"))!;
        details["name"] = "acct Renamed";
        (await admin.PostAsJsonAsync("/api/admin/users/update", details)).EnsureSuccessStatusCode();
        (await admin.PostAsync($"/api/admin/users/toggle/{id}/off", null)).EnsureSuccessStatusCode();
        var stored = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users/details/{id}");
        Assert.Equal("acct Renamed", stored.GetProperty("name").GetString());
        Assert.Equal((int)UserState.Inactive, stored.GetProperty("status").GetInt32());

        (await admin.PostAsync($"/api/admin/users/delete/{id}", null)).EnsureSuccessStatusCode();
        // A deleted user's details answer 204, not 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/admin/users/details/{id}")).StatusCode);
    }

    [Fact]
    public async Task AdministratorsAddUpdateAndDeleteCustomersWithTheirUsers()
    {
        var admin = await api.SignIn();
        var customerId = (await Post(admin, "/api/admin/customers/add", new { name = "acct Customer", active = true })).GetProperty("id").GetGuid();
        var (_, userId) = await AddUser(admin, "acctmember", SystemRole.ProjectReader, customerId);
        // Single requires the new customer to hold exactly the one user just added.
        var user = (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/customers/details/{customerId}")).GetProperty("users").EnumerateArray().Single();
        Assert.Equal(userId, user.GetProperty("id").GetGuid());

        // The update sends the users list back so the member stays attached.
        await Post(admin, "/api/admin/customers/update", new { id = customerId, name = "acct Renamed", active = true, users = new[] { user } });
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/customers/list"), c => c.GetProperty("name").GetString() == "acct Renamed");

        (await admin.PostAsync($"/api/admin/customers/delete/{customerId}", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/customers/list"), c => c.GetProperty("id").GetGuid() == customerId);
        // Deleting a customer also deletes its users, whose details then answer 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/admin/users/details/{userId}")).StatusCode);
    }

    [Fact]
    public async Task AdministratorsAddUpdateToggleAndDeleteProjects()
    {
        var admin = await api.SignIn();
        var (_, userId) = await AddUser(admin, "acctprojectmember", SystemRole.ProjectReader);
        var projectId = await AddProject(admin, userId, ProjectRole.ProjectReader);
        // The member given to AddProject is the project's first user.
        Assert.Equal(userId, (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/projects/details/{projectId}")).GetProperty("users")[0].GetProperty("userId").GetGuid());

        (await admin.PostAsync($"/api/admin/projects/toggle/{projectId}/off", null)).EnsureSuccessStatusCode();
        var listed = (await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/projects/list"))!.Single(p => p.GetProperty("id").GetGuid() == projectId);
        // Toggling a project off archives it rather than removing it from the list.
        Assert.Equal((int)ProjectState.Archived, listed.GetProperty("status").GetInt32());

        (await admin.PostAsync($"/api/admin/projects/delete/{projectId}", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/projects/list"), p => p.GetProperty("id").GetGuid() == projectId);
    }

    [Fact]
    public async Task LicensingRoutesReadAndCheckLicencesAndRefuseOnesNoConfiguredKeySigned()
    {
        var admin = await api.SignIn();
        // Single requires exactly one default customer.
        var customerId = (await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/customers/list"))!.Single(c => c.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        // Well-formed licence XML whose signature no configured key produced.
        const string unsigned = "<License><Id>7d6c1a52-5c55-4b8e-9f0e-3d8f2a1b0c9d</Id><Type>Standard</Type>" +
            "<Expiration>2099-01-01T00:00:00.0000000Z</Expiration><Quantity>50</Quantity><Customer><Name>Forger</Name>" +
            "<Email>f@example.com</Email></Customer><Attributes><Attribute name=\"MaxEditors\">50</Attribute></Attributes>" +
            "<Signature>AAAA</Signature></License>";

        // No licence is stored for the default customer at the start.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/admin/licensing/customer/{customerId}")).StatusCode);
        Assert.False(await admin.GetFromJsonAsync<bool>("/api/admin/licensing/hasSystemLicense"));
        // The check route answers with isValid false instead of an error status.
        Assert.False((await Post(admin, "/api/admin/licensing/check", unsigned)).GetProperty("isValid").GetBoolean());
        // Both a well-formed unsigned licence and plain text are refused with the same message.
        foreach (var licence in new[] { unsigned, "not a licence" })
        {
            var set = await admin.PostAsJsonAsync($"/api/admin/licensing/customer/{customerId}", licence);
            Assert.Equal(HttpStatusCode.BadRequest, set.StatusCode);
            Assert.Contains("The provided license is not valid.", await set.Content.ReadAsStringAsync());
        }
        // The refused licences left nothing stored.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/admin/licensing/customer/{customerId}")).StatusCode);
    }

    [Fact]
    public async Task NonAdministratorsAreRefusedEveryAdministrationRoute()
    {
        // The reader is created by the admin, then uses its own client for every request.
        var (reader, id) = await AddUser(await api.SignIn(), "acctplain", SystemRole.ProjectReader);
        string[] reads = ["/api/admin/users", $"/api/admin/users/details/{id}", "/api/admin/customers/list", "/api/admin/projects/list",
            $"/api/admin/licensing/customer/{id}", "/api/admin/licensing/hasSystemLicense", "/api/admin/registrations/get",
            "/api/admin/sso", "/api/admin/sso/callback-urls"];
        string[] writes = ["/api/admin/users/add", "/api/admin/customers/add", "/api/admin/projects/add", "/api/admin/licensing/check",
            "/api/admin/registrations/reject", "/api/admin/registrations/approve/2", "/api/admin/sso/add", "/api/admin/sso/test"];

        // Route text is the assertion message, so a failure names the route that was not refused.
        foreach (var route in reads)
            Assert.True(HttpStatusCode.Forbidden == (await reader.GetAsync(route)).StatusCode, route);
        // The body matches each route's shape: the check route gets a JSON string, registration
        // routes an empty Guid array, the rest an empty object. This way a 403 cannot come from a
        // body the route fails to read.
        foreach (var route in writes)
            Assert.True(HttpStatusCode.Forbidden == (await reader.PostAsync(route, JsonContent.Create(route.EndsWith("check") ? (object)"x" : route.Contains("registrations") ? Array.Empty<Guid>() : new { }))).StatusCode, route);
    }

    [Fact]
    public async Task WithoutALicenceNoEditorSeatIsGiven()
    {
        var admin = await api.SignIn();
        // Without a licence even the administrator lacks the ProjectWriter flag.
        Assert.False(((SystemRole)(await admin.GetFromJsonAsync<JsonElement>("/api/user/details")).GetProperty("systemRole").GetInt32()).HasFlag(SystemRole.ProjectWriter));
        (await api.CreateClient().PostAsJsonAsync("/account/RegisterNoAuth/", new { handle = "accteditor", email = "e@example.com", idToken = "accteditor" })).EnsureSuccessStatusCode();
        var request = (await Pending(admin)).Single(r => r.GetProperty("handle").GetString() == "accteditor");

        // Both approval routes with a trailing 4 are refused, each with its own message, and the
        // request stays pending.
        var many = await admin.PostAsJsonAsync("/api/admin/registrations/approve/4", new[] { request.GetProperty("id").GetGuid() });
        var one = await admin.PostAsJsonAsync("/api/admin/registrations/approve/one/4", request);

        Assert.Contains("This is not a licensed operation", await many.Content.ReadAsStringAsync());
        Assert.Contains("This user account is not licensed.", await one.Content.ReadAsStringAsync());
        Assert.Contains(await Pending(admin), r => r.GetProperty("handle").GetString() == "accteditor");
    }

    [Fact]
    public async Task AdministratorsConfigureListUpdateTestAndDeleteSingleSignOn()
    {
        var admin = await api.SignIn();
        // Row for a Microsoft commercial tenant.
        var row = new { organizationName = "acct Contoso", ssoType = "microsoft", cloudType = "commercial", tenantId = "t", clientId = "c", emailDomains = new[] { "contoso.test" }, enabled = true };
        var id = (await Post(admin, "/api/admin/sso/add", row)).GetProperty("id").GetGuid();
        // Adding the same row a second time is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/sso/add", row)).StatusCode);
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/sso"), s => s.GetProperty("id").GetGuid() == id);

        await Post(admin, "/api/admin/sso/update", new { id, row.organizationName, row.ssoType, row.cloudType, row.tenantId, row.clientId,
            emailDomains = new[] { "contoso.test", "Contoso2.test" }, row.enabled, notes = "n" });
        Assert.Equal("n", (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/sso/details/{id}")).GetProperty("notes").GetString());
        // The update added "Contoso2.test", and a lowercase lookup finds it, so domain matching
        // ignores case.
        Assert.Equal("microsoft", (await api.CreateClient().GetFromJsonAsync<JsonElement>("/api/account/sso/lookup?email=x@contoso2.test")).GetProperty("ssoType").GetString());

        // Test connections against the stub's port succeed. Port 1 yields the refused-connection
        // message naming host and port.
        var reached = await Post(admin, "/api/admin/sso/test", new { ssoType = "activedirectory", ldapServer = "127.0.0.1", ldapPort = ldap.Port, ldapUseSsl = false });
        Assert.True(reached.GetProperty("success").GetBoolean());
        var refused = await Post(admin, "/api/admin/sso/test", new { ssoType = "activedirectory", ldapServer = "127.0.0.1", ldapPort = 1, ldapUseSsl = false });
        Assert.Equal("127.0.0.1:1 refused the connection.", refused.GetProperty("message").GetString());
        (await admin.GetAsync("/api/admin/sso/callback-urls")).EnsureSuccessStatusCode();

        (await admin.PostAsync($"/api/admin/sso/delete/{id}", null)).EnsureSuccessStatusCode();
        // Unlike users, a deleted SSO row answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/admin/sso/details/{id}")).StatusCode);
    }

    [Fact]
    public async Task HubConnectionsReceiveTheEventsOfTheirUserCustomerAndProject()
    {
        var admin = await api.SignIn();
        var customerId = (await Post(admin, "/api/admin/customers/add", new { name = "acct Hub Customer", active = true })).GetProperty("id").GetGuid();
        var (member, userId) = await AddUser(admin, "accthub", SystemRole.ProjectReader, customerId);
        var projectId = await AddProject(admin, userId, ProjectRole.ProjectReader);
        // Reuses the member client's bearer token for the hub connection.
        var token = member.DefaultRequestHeaders.Authorization!.Parameter;
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(member.BaseAddress!, "/hubs/edits"), o => o.AccessTokenProvider = () => Task.FromResult(token))
            .Build();
        // One TaskCompletionSource per event. TrySetResult keeps a repeated event from throwing,
        // and handlers are registered before StartAsync so no event is missed.
        var events = new[] { "UserUpdated", "NotifyCustomerUpdated", "ProjectUpdated" }.ToDictionary(e => e, _ => new TaskCompletionSource<JsonElement>());
        foreach (var (name, received) in events)
            hub.On<JsonElement>(name, e => received.TrySetResult(e));
        await hub.StartAsync();
        // Subscribes the connection to its customer's and to the given project's events before any
        // change is made.
        await hub.InvokeAsync("ConnectCustomer");
        await hub.InvokeAsync("ConnectProject", projectId.ToString());

        var user = (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/customers/details/{customerId}")).GetProperty("users")[0];
        // Renaming the customer with its users list is followed by archiving the project. Each
        // expected event is then awaited for up to ten seconds.
        await Post(admin, "/api/admin/customers/update", new { id = customerId, name = "acct Hub Renamed", active = true, users = new[] { user } });
        (await admin.PostAsync($"/api/admin/projects/toggle/{projectId}/off", null)).EnsureSuccessStatusCode();

        Assert.Equal(userId, (await events["UserUpdated"].Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("id").GetGuid());
        Assert.Equal("acct Hub Renamed", (await events["NotifyCustomerUpdated"].Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("name").GetString());
        Assert.Equal((int)ProjectState.Archived, (await events["ProjectUpdated"].Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("status").GetInt32());
    }

    /// <summary>The SSO row that points example.com at the LDAP stand-in, added once per database.</summary>
    private async Task<HttpClient> ExampleDirectory(HttpClient admin)
    {
        // Adds the example.com row only when no existing row lists exactly that domain, so
        // repeated calls add it once.
        var rows = await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/sso");
        if (!rows!.Any(r => r.GetProperty("emailDomains").EnumerateArray().Any(d => d.GetString() == "example.com")))
            await Post(admin, "/api/admin/sso/add", new { organizationName = "Example", ssoType = "ActiveDirectory", emailDomains = new[] { "example.com" },
                enabled = true, ldapServer = "127.0.0.1", ldapPort = ldap.Port, ldapUseSsl = false });
        // Fresh client with no credentials for anonymous lookups and logins.
        return api.CreateClient();
    }

    private async Task<(HttpClient Client, Guid Id)> AddUser(HttpClient admin, string name, SystemRole role, Guid? customerId = null)
    {
        // When no customer is given, the user goes to the default customer; Single requires
        // exactly one.
        customerId ??= (await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/customers/list"))!.Single(c => c.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        // The NoAuth login's data is the user's name, which lets api.SignIn(name) sign the new
        // user in right away.
        var added = await Post(admin, "/api/admin/users/add", new
        {
            name, email = $"{name}@example.com", systemRole = role, status = UserState.Active, customerId, defaultUnits = 2,
            projects = Array.Empty<object>(), projectAccessRequests = Array.Empty<object>(),
            logins = new[] { new { loginData = name, accountType = UserLoginType.NoAuth } }
        });
        return (await api.SignIn(name), added.GetProperty("id").GetGuid());
    }

    /// <summary>Adds a project through the admin route, then gives it its one member.</summary>
    private static async Task<Guid> AddProject(HttpClient admin, Guid userId, ProjectRole role)
    {
        // The id is made here so the update targets the same project and the id can be returned
        // without reading the add response.
        var project = new { id = Guid.NewGuid(), name = "acct Project", description = "d", status = ProjectState.Active, srid = 32618, projectionDef = Metres,
            users = new[] { new { userId, role } }, criteria = Array.Empty<object>(), layers = Array.Empty<object>() };
        await Post(admin, "/api/admin/projects/add", project);
        await Post(admin, "/api/admin/projects/update", project);
        return project.id;
    }

    /// <summary>
    /// Pending registration requests as the admin sees them.
    /// </summary>
    private static async Task<JsonElement[]> Pending(HttpClient admin) =>
        (await admin.GetFromJsonAsync<JsonElement[]>("/api/admin/registrations/get"))!;

    private static async Task<JsonElement> Post(HttpClient client, string route, object? body)
    {
        var response = await client.PostAsJsonAsync(route, body);
        // On failure the message carries the route and the response body.
        Assert.True(response.IsSuccessStatusCode, $"{route}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
