/*
 * Exercises the EF Core model against PostgreSQL databases made fresh for each test, apart from
 * the API fixture's database. One test migrates an empty database and round-trips a project with a
 * facility and its face through EfRepository. The other rebuilds the schema that a LocalDB copy
 * would have, runs DataMigrator's steps on it, and checks that the API's start brings it to the
 * current model.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Npgsql;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.DataEf;
using Torridor.Launcher.Services;

namespace Torridor.Tests;

public class DataLayerTests
{
    /// <summary>
    /// Contexts are built by hand with NetTopologySuite switched on, so geometry columns such as
    /// Shape map to Geometry values.
    /// </summary>
    private static TorridorDbContext NewContext(string connectionString) => new(
        new DbContextOptionsBuilder<TorridorDbContext>()
            .UseNpgsql(connectionString, npgsql => npgsql.UseNetTopologySuite()).Options);

    [Fact]
    public async Task MigrationsBuildTheWholeModelOnAnEmptyDatabase()
    {
        // A database of its own, so the migration state does not depend on what the API fixture
        // has done.
        var connectionString = ApiFactory.CreateDatabase("torridor_data_" + Guid.NewGuid().ToString("N")[..12]);
        await using var db = NewContext(connectionString);

        await db.Database.MigrateAsync();

        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Applied and known migrations must match in the same order. HasPendingModelChanges being
        // false means the model holds no change that a migration does not capture.
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        // Every mapped entity type can be read.
        foreach (var set in typeof(TorridorDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType
                     && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
            Assert.NotNull(((IQueryable<object>)set.GetValue(db)!).Take(1).ToList());

        // A project with a facility and its faces, written and read back through EfRepository.
        var projectId = Guid.NewGuid();
        var layerId = Guid.NewGuid();
        // A 10 by 10 square in SRID 32618, the project's Srid, serves as the facility shape and
        // also as the face's crown and search-zone shapes.
        var square = new GeometryFactory(new PrecisionModel(), 32618).CreatePolygon(
            [new(0, 0), new(0, 10), new(10, 10), new(10, 0), new(0, 0)]);
        using (var repository = new EfRepository(db))
        {
            repository.Add(new Project
            {
                Id = projectId, Name = "Depot", Description = "", Srid = 32618, Status = ProjectState.Active,
                Layers = [new MapLayer { Id = layerId, Name = "Facilities", LayerType = MapLayerType.FacilityShapes }],
                MapFeatures =
                [
                    new MapFeature
                    {
                        Id = Guid.NewGuid(), Name = "Magazine 1", LayerId = layerId, Shape = square,
                        Faces = [new FeatureFace { Id = Guid.NewGuid(), Name = "Front", Criteria = "DESR", Segment = 0,
                            FaceShape = square.Factory.CreateLineString([new(0, 0), new(0, 10)]),
                            CrownShape = square, PesSearchZoneShape = square, EsSearchZoneShape = square }]
                    }
                ]
            });
            await repository.SaveChangesAsync();
        }

        // A second context reads from the database itself, not from entities the first context
        // still tracks.
        await using var reread = NewContext(connectionString);
        // The "Faces" include loads the face collection. The filter only finds the feature if its
        // HostProjectId was filled from the project's MapFeatures collection on save.
        var feature = await new EfRepository(reread).Get<MapFeature>("Faces").SingleAsync(f => f.HostProjectId == projectId);
        Assert.Equal("Magazine 1", feature.Name);
        Assert.True(feature.Shape.EqualsExact(square));
        // The face line runs from (0,0) to (0,10), so its length is 10, compared to 6 decimal
        // places.
        Assert.Equal(10, Assert.Single(feature.Faces).FaceShape.Length, 6);
    }

    [Fact]
    public async Task ADatabaseCopiedFromLocalDbMigratesToTheModelAndStarts()
    {
        var connectionString = ApiFactory.CreateDatabase("torridor_legacy_" + Guid.NewGuid().ToString("N")[..12]);
        await using var db = NewContext(connectionString);
        // A LocalDB copy has InitialCreate's schema, with what DataMigrator adds in its own form.
        await db.GetService<IMigrator>().MigrateAsync("20260129030358_InitialCreate");
        // The copy lacks these three tables and Users.CustomerId, so they are dropped after
        // InitialCreate. CASCADE also removes the constraints that refer to them.
        await db.Database.ExecuteSqlRawAsync("DROP TABLE \"Customers\", \"PlanningCalculationResults\", \"PesEsCalculationResults\" CASCADE; " +
            "ALTER TABLE \"Users\" DROP COLUMN \"CustomerId\"");
        await using (var conn = new NpgsqlConnection(connectionString))
        {
            await conn.OpenAsync();
            // DataMigrator's two steps run in this order on one open connection, reached through
            // reflection as non-public instance methods. Each returns a Task that is awaited
            // before the next step.
            foreach (var step in new[] { "AddMissingSchemaAsync", "MarkMigrationsAppliedAsync" })
                await (Task)typeof(DataMigrator).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(new DataMigrator("", connectionString), [conn, CancellationToken.None])!;
        }

        // The API's start migrates it to the latest and makes the default customer.
        await using (var api = new ApiFactory(connectionString))
            await api.SignIn();

        // Signing in above started the host on this database, so its migrations and seeding ran
        // before these checks; the first context reads the result.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Start made exactly one default customer.
        Assert.Equal(1, await db.Customers!.CountAsync(c => c.IsDefault));
        // SqlQueryRaw<string> maps the single column named Value, hence the alias. Each row is
        // table.column for the public schema.
        var columns = await db.Database.SqlQueryRaw<string>(
            "SELECT table_name || '.' || column_name AS \"Value\" FROM information_schema.columns WHERE table_schema = 'public'").ToListAsync();
        // Every property of every mapped entity must have its column, so a column missing after
        // the DataMigrator path fails here.
        foreach (var entity in db.Model.GetEntityTypes())
            foreach (var property in entity.GetProperties())
                Assert.Contains($"{entity.GetTableName()}.{property.GetColumnName()}", columns);
    }
}
