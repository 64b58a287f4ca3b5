using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Torridor.Tests;

/// <summary>
/// The real Program, with its appsettings, against a PostgreSQL database made new for this test
/// run (TORRIDOR_TEST_PG names the server; 127.0.0.1 with postgres/postgres by default). The
/// seeded system administrator signs in as "tester".
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string Admin = "tester";
    private static readonly string Server = Environment.GetEnvironmentVariable("TORRIDOR_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    private static readonly Lazy<string> RunDatabase = new(() => CreateDatabase("torridor_test_" + Guid.NewGuid().ToString("N")[..12]));

    public string ConnectionString { get; }
    public Dictionary<string, string> Settings { get; } = new();

    public ApiFactory() : this(RunDatabase.Value) { }

    internal ApiFactory(string connectionString)
    {
        ConnectionString = connectionString;
        // Kestrel on a free port of this machine: Negotiate, the default scheme, needs a real server.
        UseKestrel(0);
    }

    /// <summary>Creates an empty database on the test server and returns its connection string.</summary>
    public static string CreateDatabase(string name)
    {
        using var connection = new NpgsqlConnection(Server);
        connection.Open();
        using var create = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", connection);
        create.ExecuteNonQuery();
        return new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:TORRIDOR_DB", ConnectionString);
        builder.UseSetting("TORRIDOR_SA", $"{Admin}::NoAuth::Tester");
        builder.UseSetting("FileStorage:BasePath", Path.Combine(Path.GetTempPath(), "torridor-test-storage"));
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    public T Resolve<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>A client signed in through /account/loginNoAuth.</summary>
    public async Task<HttpClient> SignIn(string name = Admin)
    {
        var client = CreateClient();
        var login = await client.PostAsJsonAsync("/account/loginNoAuth", new { name });
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        var token = (await login.Content.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>())!["bearerToken"].GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory> { }
