/*
 * Checks the API's start-up and sign-in against the shared test database: seeding, NoAuth tokens,
 * the login-type setting, and the health and system routes with their role checks. AddUser creates
 * more NoAuth users through the admin route, and other test classes reuse it to get clients with
 * chosen roles.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torridor.Business.DomainEntities;
using Torridor.DataEf;

namespace Torridor.Tests;

[Collection("api")]
public class ApiStartTests(ApiFactory api)
{
    [Fact]
    public async Task StartSeedsTheDefaultCustomerAndAdministratorOnce()
    {
        // Two hosts start on the same database one after the other. SingleAsync below throws if
        // either start added a second default customer or a second admin login, which is what
        // makes this check "once".
        api.CreateClient();
        using (var second = new ApiFactory(api.ConnectionString))
            second.CreateClient();

        using var scope = api.Services.CreateScope();
        var db = api.Resolve<TorridorDbContext>(scope);
        // Start applies every migration, so none is left pending.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        var customer = await db.Customers.SingleAsync(c => c.IsDefault);
        var admin = await db.Logins.Include(l => l.UserAccount)
            .SingleAsync(l => l.LoginData == ApiFactory.Admin && l.AccountType == UserLoginType.NoAuth);
        // The seeded administrator belongs to the default customer and holds both the
        // Administrator and the ProjectAdmin flags.
        Assert.Equal(customer.Id, admin.UserAccount.CustomerId);
        Assert.True(admin.UserAccount.SystemRole.HasFlag(SystemRole.Administrator));
        Assert.True(admin.UserAccount.SystemRole.HasFlag(SystemRole.ProjectAdmin));
    }

    [Fact]
    public async Task NoAuthSignInIssuesATokenTheApiAccepts()
    {
        var anonymous = api.CreateClient();
        var admin = await api.SignIn();

        // The account route answers with the display name, the third part of the TORRIDOR_SA
        // setting that the factory writes ("tester::NoAuth::Tester").
        Assert.Equal("Tester", await admin.GetStringAsync("/api/health/account"));
        // Without the bearer token the same route answers 401, and a name with no NoAuth login
        // gets 400 instead of a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/health/account")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await anonymous.PostAsJsonAsync("/account/loginNoAuth", new { name = "nobody" })).StatusCode);
    }

    [Fact]
    public async Task ALoginTypeThatIsNotEnabledIsRefused()
    {
        using var adOnly = new ApiFactory(api.ConnectionString);
        // Settings must be filled before CreateClient, because ConfigureWebHost copies them only
        // when the host is built. This host allows ActiveDirectory sign-in only.
        adOnly.Settings["LoginTypes"] = "ActiveDirectory";

        var login = await adOnly.CreateClient().PostAsJsonAsync("/account/loginNoAuth", new { name = ApiFactory.Admin });

        // The admin's NoAuth login exists in the shared database, so this refusal can't come from
        // an unknown name.
        Assert.Equal(HttpStatusCode.BadRequest, login.StatusCode);
    }

    [Fact]
    public async Task HealthAndSystemRoutesAnswerAndRefuseNonAdministrators()
    {
        var admin = await api.SignIn();
        // The status route needs no token; the db, info, message and telemetry routes are called
        // as the administrator.
        Assert.Equal("ok", await api.CreateClient().GetStringAsync("/api/health/status"));
        Assert.False(string.IsNullOrEmpty(await admin.GetStringAsync("/api/health/db")));
        var info = await admin.GetFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>("/api/system/info");
        Assert.True(info!.ContainsKey("imagery"));

        (await admin.PostAsJsonAsync("/api/system/message", new { message = "Maintenance at noon" })).EnsureSuccessStatusCode();
        var message = await admin.GetFromJsonAsync<Dictionary<string, string>>("/api/system/message");
        Assert.Equal("Maintenance at noon", message!["message"]);
        (await admin.GetAsync("/api/system/telemetry")).EnsureSuccessStatusCode();
        (await admin.PostAsync("/api/system/telemetry/clear", null)).EnsureSuccessStatusCode();

        // A ProjectReader can sign in but gets 403 on each system write and on telemetry.
        var reader = await AddUser(admin, "reader", SystemRole.ProjectReader);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync("/api/system/message", new { message = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync("/api/system/telemetry")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsync("/api/system/telemetry/clear", null)).StatusCode);
    }

    /// <summary>Adds an active NoAuth user of the default customer through the admin route and signs in.</summary>
    internal async Task<HttpClient> AddUser(HttpClient admin, string name, SystemRole role)
    {
        // Users are added under the customer named "System", found in the admin customer list.
        var customers = await admin.GetFromJsonAsync<List<Dictionary<string, System.Text.Json.JsonElement>>>("/api/admin/customers/list");
        var customerId = customers!.First(c => c["name"].GetString() == "System")["id"].GetGuid();
        // The one NoAuth login uses the user's name as its login data, which is what SignIn(name)
        // posts to /account/loginNoAuth.
        var added = await admin.PostAsJsonAsync("/api/admin/users/add", new
        {
            name, email = $"{name}@example.com", systemRole = role, status = UserState.Active, customerId,
            defaultUnits = 2, projects = Array.Empty<object>(), projectAccessRequests = Array.Empty<object>(),
            logins = new[] { new { loginData = name, accountType = UserLoginType.NoAuth } }
        });
        // A failed add throws here, before any sign-in is tried.
        added.EnsureSuccessStatusCode();
        return await api.SignIn(name);
    }
}
