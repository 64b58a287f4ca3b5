/*
 * Copies a SQL Server database into PostgreSQL in stages, then reshapes the PostgreSQL copy.
 * MigrateAsync opens one connection to each server and reuses both for every step. It first
 * snapshots each source table into a migrate schema on SQL Server, with geometry columns turned
 * into well-known text (WKT). It then reads each snapshot and recreates and fills a matching
 * PostgreSQL table. After loading, it turns the text columns back into PostGIS geometry, adds
 * primary keys and indexes, creates tables and identity columns the source lacks, and records EF
 * migration rows; those last three steps go through ExecuteSqlSafeAsync, which logs errors instead
 * of throwing.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Keeps no state between runs beyond its connection strings and callback. Each MigrateAsync call
/// rebuilds the staging schema and drops and recreates each target table it finds in staging, so it
/// can run again over an earlier result.
/// </summary>
public class DataMigrator
{
    private readonly string _mssqlConnectionString;
    private readonly string _pgConnectionString;
    /// <summary>
    /// Optional callback that receives the same progress messages UpdateStatus writes to the log;
    /// null means the messages are only logged.
    /// </summary>
    private readonly Action<string>? _onStatusUpdate;
    /// <summary>
    /// Number of rows buffered from the SQL Server reader before InsertBatchAsync writes them. The
    /// reader keeps streaming, so at most this many rows sit in memory per table.
    /// </summary>
    private const int BatchSize = 1000;

    /// <summary>
    /// Order in which tables are staged and copied. The four tables with geometry columns come
    /// last, and __EFMigrationsHistory is copied before MarkMigrationsAppliedAsync adds its rows. A
    /// name missing from the source is skipped rather than failing.
    /// </summary>
    private static readonly string[] Tables = [
        "__EFMigrationsHistory",
        "AnalysisCriteria", "AnalysisErrors", "AnalysisFeatures", "AnalysisSets",
        "BackgroundFiles", "BaseMaps", "CommandHistory",
        "Decorations", "Drawings", "ExplosiveAttributes", "FeatureAttributes",
        "FeatureCats", "FeatureRelationships", "Logins",
        "MapLayers", "ProjectAccessRequests", "ProjectAttributes", "ProjectCriteria",
        "ProjectUsers", "SitedExplosives", "sysdiagrams", "UserRequests", "Users",
        "EncumberanceResults", "FeatureFaces", "MapFeatures", "Projects",
    ];

    /// <summary>
    /// Keys mark the tables whose geometry columns cannot go through SELECT * INTO and instead use
    /// the explicit column lists in CreateStagingTablesAsync. The numbers match the SRIDs written
    /// in ConvertGeometryColumnsAsync: 0 for most columns and 4326 for Projects.GeographicOrigin.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> GeometryColumns = new()
    {
        ["EncumberanceResults"] = new() { ["MeasurementLine"] = 0 },
        ["FeatureFaces"] = new()
        {
            ["FaceShape"] = 0,
            ["CrownShape"] = 0,
            ["PesSearchZoneShape"] = 0,
            ["EsSearchZoneShape"] = 0,
        },
        ["MapFeatures"] = new() { ["Shape"] = 0 },
        ["Projects"] = new() { ["GeographicOrigin"] = 4326 },
    };

    public DataMigrator(string mssqlConnectionString, string pgConnectionString, Action<string>? onStatusUpdate = null)
    {
        _mssqlConnectionString = mssqlConnectionString;
        _pgConnectionString = pgConnectionString;
        _onStatusUpdate = onStatusUpdate;
    }

    /// <summary>
    /// Sends each progress message first to Serilog at Information level, then to the optional
    /// callback.
    /// </summary>
    private void UpdateStatus(string status)
    {
        Log.Information(status);
        _onStatusUpdate?.Invoke(status);
    }

    /// <summary>
    /// Returns the total rows read from staging across the tables that succeeded. Staging, geometry
    /// conversion and the final steps are not wrapped per table, so an exception there ends the run
    /// at once. Table failures are collected and thrown only after the last step, which discards
    /// the row count.
    /// </summary>
    public async Task<int> MigrateAsync(CancellationToken ct)
    {
        var totalRows = 0;
        var failedTables = new List<string>();

        // Both connections stay open for the whole run and are disposed on exit. No transaction is
        // opened, so each statement commits on its own and a later failure leaves earlier work in
        // place.
        await using var mssqlConn = new SqlConnection(_mssqlConnectionString);
        await mssqlConn.OpenAsync(ct);

        await using var pgConn = new NpgsqlConnection(_pgConnectionString);
        await pgConn.OpenAsync(ct);

        UpdateStatus("Preparing LocalDB data for migration...");
        // Staging must come before the table loop, which reads only from migrate.[table], never
        // from dbo.
        await CreateStagingTablesAsync(mssqlConn, ct);

        // A table that fails is logged and recorded, and migration continues. The failures are
        // raised once all remaining steps have run.
        foreach (var table in Tables)
        {
            try
            {
                UpdateStatus($"Migrating {table}...");
                var rows = await MigrateTableAsync(mssqlConn, pgConn, table, ct);
                totalRows += rows;
                Log.Information("Migrated {Table}: {Rows} rows", table, rows);
            }
            catch (Exception ex)
            {
                // A cancellation raised while a table is copying is caught here as well. The next
                // table then fails on the same token, and the cancellation escapes at
                // ConvertGeometryColumnsAsync after the loop.
                Log.Error(ex, "Failed to migrate table {Table}", table);
                failedTables.Add(table);
            }
        }

        UpdateStatus("Converting geometry columns...");
        // Runs after every table is loaded because it rewrites the WKT text columns produced by
        // staging into PostGIS geometry.
        await ConvertGeometryColumnsAsync(pgConn, ct);

        UpdateStatus("Adding constraints and indexes...");
        // Keys are added after loading. A duplicate key value in the copied rows makes only that
        // one ALTER fail; it is logged and the table stays without a key.
        await AddConstraintsAndIndexesAsync(pgConn, ct);

        UpdateStatus("Adding missing schema elements...");
        // Must follow the primary keys. Adding an identity to Id requires a NOT NULL column, and
        // the primary key guarantees that even where the source column allowed nulls.
        await AddMissingSchemaAsync(pgConn, ct);

        UpdateStatus("Marking EF migrations as applied...");
        // Runs after the primary key on MigrationId exists, which is what lets ON CONFLICT DO
        // NOTHING detect rows already copied from the source.
        await MarkMigrationsAppliedAsync(pgConn, ct);

        // Failures are logged and then thrown, so a caller can tell that some tables are missing.
        if (failedTables.Count > 0)
        {
            var failed = string.Join(", ", failedTables);
            Log.Warning("Failed tables: {Tables}", failed);
            throw new InvalidOperationException($"Failed to migrate tables: {failed}");
        }

        return totalRows;
    }

    /// <summary>
    /// Builds the SQL Server snapshot that MigrateTableAsync reads. The migrate schema is created
    /// if absent, emptied of every table, then refilled with SELECT INTO. SELECT INTO creates each
    /// target table and fails if one already exists, which is why the drop runs first.
    /// </summary>
    private async Task CreateStagingTablesAsync(SqlConnection conn, CancellationToken ct)
    {
        var createSchema = @"
            IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = 'migrate')
            BEGIN
                EXEC('CREATE SCHEMA migrate')
            END";
        await using (var cmd = new SqlCommand(createSchema, conn))
            await cmd.ExecuteNonQueryAsync(ct);

        // Concatenates one DROP TABLE per table in migrate into a single batch. An empty schema
        // yields an empty string, and nothing runs.
        var dropSchema = @"
            DECLARE @sql NVARCHAR(MAX) = '';
            SELECT @sql += 'DROP TABLE migrate.' + QUOTENAME(name) + ';'
            FROM sys.tables WHERE schema_id = SCHEMA_ID('migrate');
            IF @sql <> '' EXEC(@sql);";
        await using (var cmd = new SqlCommand(dropSchema, conn))
            await cmd.ExecuteNonQueryAsync(ct);

        // Tables with geometry columns are left out here because their geometry values must be
        // converted to text, which needs the explicit column lists below.
        var normalTables = Tables.Where(t => !GeometryColumns.ContainsKey(t)).ToList();

        foreach (var table in normalTables)
        {
            try
            {
                // SELECT INTO creates migrate.[table] with the source's column names and types;
                // table names come only from the fixed Tables list.
                var selectSql = $"SELECT * INTO migrate.[{table}] FROM dbo.[{table}]";
                await using var cmd = new SqlCommand(selectSql, conn);
                // Five minutes, in seconds, replacing SqlCommand's 30-second default, since each
                // copy runs server-side as one statement.
                cmd.CommandTimeout = 300;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (SqlException ex) when (ex.Number == 208)
            {
                // Error 208 is SQL Server's invalid object name, raised when dbo.[table] is
                // absent. The table is then not staged, and MigrateTableAsync later finds no
                // columns for it.
                Log.Debug("Table {Table} does not exist in source, skipping", table);
            }
        }

        // STAsText writes each geometry as well-known text, so these columns land in staging as
        // nvarchar and become TEXT in PostgreSQL until ConvertGeometryColumnsAsync parses them.
        // Every other column is listed by hand, so a column added to a source table is not staged
        // unless it is added here too.
        await CreateGeometryStagingTableAsync(conn, "EncumberanceResults",
            "Id, FeatureId, PesFaceId, EsFaceId, MeasurementLine.STAsText() AS MeasurementLine, " +
            "PesEsDistance, AnalysisTimestamp, Selected, PesId, ProjectId", ct);

        // [Index] is bracketed because INDEX is a T-SQL keyword.
        await CreateGeometryStagingTableAsync(conn, "FeatureFaces",
            "Id, Criteria, Name, Segment, LeftAngle, RightAngle, LeftInset, RightInset, " +
            "FaceShape.STAsText() AS FaceShape, CrownShape.STAsText() AS CrownShape, " +
            "PesSearchZoneShape.STAsText() AS PesSearchZoneShape, EsSearchZoneShape.STAsText() AS EsSearchZoneShape, " +
            "Barricaded, Exposure, ParentFeatureId, ParentId, [Index]", ct);

        await CreateGeometryStagingTableAsync(conn, "MapFeatures",
            "Id, Name, GisKey, PesKey, Description, Notes, SubmittalNotes, Shape.STAsText() AS Shape, " +
            "FrontSide, AnalysisTimestamp, EditTimestamp, HostProjectId, LayerId, ParentId, [Index]", ct);

        await CreateGeometryStagingTableAsync(conn, "Projects",
            "Id, Name, Description, Srid, ProjectionDef, DataMeasurementUnits, BaseMapUrl, " +
            "GeographicOrigin.STAsText() AS GeographicOrigin, DefaultZoom, Status, DateCreated, " +
            "ParentId, [Index], LastCommandId, BasemapId, AnalysisRendererDef, AnalysisDefaultValues, " +
            "InstallationName, ProjectLocation, FeatureLabelStyle, FeatureLabels, DecorationStyles, " +
            "ShareExpires, ShareMemo, ShareToken", ct);
    }

    /// <summary>
    /// Same SELECT INTO and missing-table handling as the plain copy, but with a caller-supplied
    /// column list that is inserted into the SQL text as is.
    /// </summary>
    private async Task CreateGeometryStagingTableAsync(SqlConnection conn, string table, string columns, CancellationToken ct)
    {
        try
        {
            var sql = $"SELECT {columns} INTO migrate.[{table}] FROM dbo.[{table}]";
            await using var sqlCmd = new SqlCommand(sql, conn);
            sqlCmd.CommandTimeout = 300;
            await sqlCmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == 208)
        {
            Log.Debug("Table {Table} does not exist in source, skipping", table);
        }
    }

    /// <summary>
    /// Copies one staged table: reads its columns, recreates the PostgreSQL table, then streams
    /// rows and inserts them in batches. The column order from GetMssqlColumnsAsync fixes the
    /// reader ordinals, the PostgreSQL column list and the $n parameters together, so all three
    /// line up. Returns the rows read; 2,500 rows, for example, are written as batches of 1,000,
    /// 1,000 and a final 500.
    /// </summary>
    private async Task<int> MigrateTableAsync(SqlConnection mssqlConn, NpgsqlConnection pgConn, string tableName, CancellationToken ct)
    {
        var columns = await GetMssqlColumnsAsync(mssqlConn, tableName, ct);
        // No columns means migrate.[table] does not exist because staging skipped it. The
        // PostgreSQL table is then neither dropped nor created, so any copy from an earlier run
        // remains.
        if (columns.Count == 0)
        {
            Log.Debug("No columns found for {Table}, skipping", tableName);
            return 0;
        }

        await CreatePgTableAsync(pgConn, tableName, columns, ct);

        var colNames = columns.Select(c => c.Name).ToList();
        var selectCols = string.Join(", ", colNames.Select(c => $"[{c}]"));
        var selectSql = $"SELECT {selectCols} FROM migrate.[{tableName}]";

        await using var selectCmd = new SqlCommand(selectSql, mssqlConn);
        selectCmd.CommandTimeout = 600;

        // The reader stays open until the method returns and is disposed before the next command
        // on mssqlConn. Rows are written meanwhile through pgConn, a separate connection.
        await using var reader = await selectCmd.ExecuteReaderAsync(ct);

        var pgColNames = string.Join(", ", colNames.Select(c => $"\"{c}\""));
        // Builds positional placeholders $1 to $n; three columns give "$1, $2, $3".
        // InsertBatchAsync adds unnamed parameters in the same order, so each binds to its
        // position.
        var pgParams = string.Join(", ", Enumerable.Range(1, colNames.Count).Select(i => $"${i}"));
        var insertSql = $"INSERT INTO \"{tableName}\" ({pgColNames}) VALUES ({pgParams})";

        var rowCount = 0;
        var batch = new List<object?[]>();

        while (await reader.ReadAsync(ct))
        {
            // A fresh array per row, because the batch holds a reference to every row until it is
            // flushed.
            var values = new object?[colNames.Count];
            for (var i = 0; i < colNames.Count; i++)
            {
                // A uniqueidentifier arrives as a Guid; binary and varbinary values stay as bytes,
                // whatever their length, and are written as BYTEA.
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            batch.Add(values);
            rowCount++;

            if (batch.Count >= BatchSize)
            {
                await InsertBatchAsync(pgConn, insertSql, batch, columns, ct);
                batch.Clear();
            }
        }

        // Flushes the remainder. An empty table reaches here with no rows and returns 0, leaving
        // an empty PostgreSQL table.
        if (batch.Count > 0)
            await InsertBatchAsync(pgConn, insertSql, batch, columns, ct);

        return rowCount;
    }

    /// <summary>
    /// Reads column metadata for migrate.[table] in column_id order. OBJECT_ID returns NULL for a
    /// missing table, which matches no rows and yields an empty list.
    /// </summary>
    private async Task<List<ColumnInfo>> GetMssqlColumnsAsync(SqlConnection conn, string tableName, CancellationToken ct)
    {
        var columns = new List<ColumnInfo>();

        var sql = @"
            SELECT c.name, t.name as type_name, c.max_length, c.precision, c.scale, c.is_nullable
            FROM sys.columns c
            JOIN sys.types t ON c.user_type_id = t.user_type_id
            WHERE c.object_id = OBJECT_ID(@tableName)
            ORDER BY c.column_id";

        await using var sqlCmd = new SqlCommand(sql, conn);
        sqlCmd.Parameters.AddWithValue("@tableName", $"migrate.{tableName}");

        await using var reader = await sqlCmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Getter types follow the sys.columns types: max_length is smallint (-1 for MAX
            // columns), precision and scale are tinyint, and is_nullable is bit.
            columns.Add(new ColumnInfo
            {
                Name = reader.GetString(0),
                TypeName = reader.GetString(1),
                MaxLength = reader.GetInt16(2),
                Precision = reader.GetByte(3),
                Scale = reader.GetByte(4),
                IsNullable = reader.GetBoolean(5)
            });
        }

        return columns;
    }

    /// <summary>
    /// Drops any table of that name with CASCADE, which also removes objects depending on it. It
    /// then creates the table with column names, mapped types, and NOT NULL only where the source
    /// column is not nullable; an nvarchar not-null Name becomes "Name" TEXT NOT NULL. Keys,
    /// indexes and identities are added in later steps.
    /// </summary>
    private async Task CreatePgTableAsync(NpgsqlConnection conn, string tableName, List<ColumnInfo> columns, CancellationToken ct)
    {
        await using var dropCmd = new NpgsqlCommand($"DROP TABLE IF EXISTS \"{tableName}\" CASCADE", conn);
        await dropCmd.ExecuteNonQueryAsync(ct);

        var colDefs = columns.Select(c =>
        {
            var pgType = MssqlToPgType(c.TypeName, c.MaxLength, c.Precision, c.Scale);
            var nullable = c.IsNullable ? "" : " NOT NULL";
            return $"\"{c.Name}\" {pgType}{nullable}";
        });

        var createSql = $"CREATE TABLE \"{tableName}\" (\n  {string.Join(",\n  ", colDefs)}\n)";
        await using var createCmd = new NpgsqlCommand(createSql, conn);
        await createCmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Maps a SQL Server type name, case-insensitively, to a PostgreSQL type. Character lengths are
    /// not carried over, since every text type becomes TEXT. Decimal keeps its precision and scale,
    /// so decimal(18,2) becomes NUMERIC(18,2). tinyint widens to SMALLINT, and any unlisted name,
    /// including alias types reported by sys.types, falls back to TEXT.
    /// </summary>
    private static string MssqlToPgType(string typeName, short maxLength, byte precision, byte scale)
    {
        return typeName.ToLower() switch
        {
            "int" => "INTEGER",
            "bigint" => "BIGINT",
            "smallint" => "SMALLINT",
            "tinyint" => "SMALLINT",
            "bit" => "BOOLEAN",
            "float" => "DOUBLE PRECISION",
            "real" => "REAL",
            "decimal" or "numeric" => $"NUMERIC({precision},{scale})",
            "money" => "NUMERIC(19,4)",
            "smallmoney" => "NUMERIC(10,4)",
            "nvarchar" or "varchar" or "nchar" or "ntext" or "char" or "text" => "TEXT",
            "datetime" or "datetime2" => "TIMESTAMP WITH TIME ZONE",
            "date" => "DATE",
            "time" => "TIME",
            "uniqueidentifier" => "UUID",
            "binary" or "image" or "varbinary" => "BYTEA",
            _ => "TEXT",
        };
    }

    /// <summary>
    /// Executes one INSERT per buffered row, each as its own command. A failing row throws out of
    /// the table's copy, and earlier rows are already committed. Parameters are added unnamed in
    /// column order to match the $n placeholders.
    /// </summary>
    private async Task InsertBatchAsync(NpgsqlConnection conn, string insertSql, 
        List<object?[]> batch, List<ColumnInfo> columns, CancellationToken ct)
    {
        foreach (var row in batch)
        {
            await using var cmd = new NpgsqlCommand(insertSql, conn);
            for (var i = 0; i < row.Length; i++)
            {
                var val = row[i];

                if (val == null)
                {
                    // Unknown lets PostgreSQL take the type from the target column, so a null fits
                    // any column type.
                    cmd.Parameters.AddWithValue(NpgsqlDbType.Unknown, DBNull.Value);
                }
                else if (val is Guid guid)
                {
                    cmd.Parameters.AddWithValue(NpgsqlDbType.Uuid, guid);
                }
                else if (val is DateTime dt)
                {
                    // SqlClient returns datetime values with Unspecified kind; these are labelled
                    // UTC without moving the clock, so 10:00 stays 10:00 UTC. Local or Utc values
                    // go through ToUniversalTime.
                    var utc = dt.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                        : dt.ToUniversalTime();
                    cmd.Parameters.AddWithValue(NpgsqlDbType.TimestampTz, utc);
                }
                else if (val is bool b)
                {
                    cmd.Parameters.AddWithValue(NpgsqlDbType.Boolean, b);
                }
                else if (val is byte[] bytes)
                {
                    cmd.Parameters.AddWithValue(NpgsqlDbType.Bytea, bytes);
                }
                else
                {
                    // Remaining values, such as integers, decimals, doubles and strings, are typed
                    // by Npgsql from their CLR type.
                    cmd.Parameters.AddWithValue(val);
                }
            }
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Turns each table's WKT text columns into PostGIS geometry in four steps: add a *_geom
    /// column, fill it with ST_GeomFromText, drop the text column, and rename the new column into
    /// its place. Nulls stay null, and the renamed column ends up last in the table. These calls
    /// are not wrapped in ExecuteSqlSafeAsync, so invalid WKT throws out of MigrateAsync; a missing
    /// table is only skipped.
    /// </summary>
    private async Task ConvertGeometryColumnsAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        await ExecuteSqlIfTableExistsAsync(conn, "EncumberanceResults", @"
            ALTER TABLE ""EncumberanceResults"" ADD COLUMN ""MeasurementLine_geom"" geometry(Geometry, 0);
            UPDATE ""EncumberanceResults"" SET ""MeasurementLine_geom"" = ST_GeomFromText(""MeasurementLine"") WHERE ""MeasurementLine"" IS NOT NULL;
            ALTER TABLE ""EncumberanceResults"" DROP COLUMN ""MeasurementLine"";
            ALTER TABLE ""EncumberanceResults"" RENAME COLUMN ""MeasurementLine_geom"" TO ""MeasurementLine"";", ct);

        await ExecuteSqlIfTableExistsAsync(conn, "FeatureFaces", @"
            ALTER TABLE ""FeatureFaces"" ADD COLUMN ""FaceShape_geom"" geometry(Geometry, 0);
            ALTER TABLE ""FeatureFaces"" ADD COLUMN ""CrownShape_geom"" geometry(Geometry, 0);
            ALTER TABLE ""FeatureFaces"" ADD COLUMN ""PesSearchZoneShape_geom"" geometry(Geometry, 0);
            ALTER TABLE ""FeatureFaces"" ADD COLUMN ""EsSearchZoneShape_geom"" geometry(Geometry, 0);
            UPDATE ""FeatureFaces"" SET ""FaceShape_geom"" = ST_GeomFromText(""FaceShape"") WHERE ""FaceShape"" IS NOT NULL;
            UPDATE ""FeatureFaces"" SET ""CrownShape_geom"" = ST_GeomFromText(""CrownShape"") WHERE ""CrownShape"" IS NOT NULL;
            UPDATE ""FeatureFaces"" SET ""PesSearchZoneShape_geom"" = ST_GeomFromText(""PesSearchZoneShape"") WHERE ""PesSearchZoneShape"" IS NOT NULL;
            UPDATE ""FeatureFaces"" SET ""EsSearchZoneShape_geom"" = ST_GeomFromText(""EsSearchZoneShape"") WHERE ""EsSearchZoneShape"" IS NOT NULL;
            ALTER TABLE ""FeatureFaces"" DROP COLUMN ""FaceShape"";
            ALTER TABLE ""FeatureFaces"" DROP COLUMN ""CrownShape"";
            ALTER TABLE ""FeatureFaces"" DROP COLUMN ""PesSearchZoneShape"";
            ALTER TABLE ""FeatureFaces"" DROP COLUMN ""EsSearchZoneShape"";
            ALTER TABLE ""FeatureFaces"" RENAME COLUMN ""FaceShape_geom"" TO ""FaceShape"";
            ALTER TABLE ""FeatureFaces"" RENAME COLUMN ""CrownShape_geom"" TO ""CrownShape"";
            ALTER TABLE ""FeatureFaces"" RENAME COLUMN ""PesSearchZoneShape_geom"" TO ""PesSearchZoneShape"";
            ALTER TABLE ""FeatureFaces"" RENAME COLUMN ""EsSearchZoneShape_geom"" TO ""EsSearchZoneShape"";", ct);

        await ExecuteSqlIfTableExistsAsync(conn, "MapFeatures", @"
            ALTER TABLE ""MapFeatures"" ADD COLUMN ""Shape_geom"" geometry(Geometry, 0);
            UPDATE ""MapFeatures"" SET ""Shape_geom"" = ST_GeomFromText(""Shape"") WHERE ""Shape"" IS NOT NULL;
            ALTER TABLE ""MapFeatures"" DROP COLUMN ""Shape"";
            ALTER TABLE ""MapFeatures"" RENAME COLUMN ""Shape_geom"" TO ""Shape"";", ct);

        // GeographicOrigin gets SRID 4326 both in the column type and in ST_GeomFromText, matching
        // its entry in GeometryColumns; the other tables use SRID 0.
        await ExecuteSqlIfTableExistsAsync(conn, "Projects", @"
            ALTER TABLE ""Projects"" ADD COLUMN ""GeographicOrigin_geom"" geometry(Geometry, 4326);
            UPDATE ""Projects"" SET ""GeographicOrigin_geom"" = ST_GeomFromText(""GeographicOrigin"", 4326) WHERE ""GeographicOrigin"" IS NOT NULL;
            ALTER TABLE ""Projects"" DROP COLUMN ""GeographicOrigin"";
            ALTER TABLE ""Projects"" RENAME COLUMN ""GeographicOrigin_geom"" TO ""GeographicOrigin"";", ct);
    }

    /// <summary>
    /// Adds a primary key to every migrated table except sysdiagrams, then lookup indexes. Each
    /// statement runs through ExecuteSqlSafeAsync, so a table that was never created, or already
    /// has a key, only logs at Debug level.
    /// </summary>
    private async Task AddConstraintsAndIndexesAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var primaryKeys = new[] {
            ("AnalysisCriteria", "Id"), ("AnalysisErrors", "Id"), ("AnalysisFeatures", "Id"), ("AnalysisSets", "Id"),
            ("EncumberanceResults", "Id"), ("BackgroundFiles", "Id"), ("CommandHistory", "Id"),
            ("Decorations", "Id"), ("Drawings", "Id"), ("ExplosiveAttributes", "Id"),
            ("FeatureAttributes", "Id"), ("FeatureCats", "Id"), ("FeatureFaces", "Id"),
            ("FeatureRelationships", "Id"), ("Logins", "Id"), ("MapFeatures", "Id"),
            ("MapLayers", "Id"), ("ProjectAccessRequests", "Id"), ("ProjectAttributes", "Id"),
            ("ProjectCriteria", "Id"), ("Projects", "Id"), ("ProjectUsers", "Id"),
            ("SitedExplosives", "Id"), ("UserRequests", "Id"), ("Users", "Id"),
            ("BaseMaps", "BaseMapId"), ("__EFMigrationsHistory", "MigrationId"),
        };

        foreach (var (table, pk) in primaryKeys)
        {
            // Names come from the fixed list and are double-quoted so PostgreSQL keeps their mixed
            // case instead of folding them to lowercase.
            await ExecuteSqlSafeAsync(conn, $"ALTER TABLE \"{table}\" ADD PRIMARY KEY (\"{pk}\")", ct);
        }

        // IF NOT EXISTS lets a rerun skip indexes that already exist. The ShareToken index is
        // unique, so duplicate tokens in the copied data make it fail and only be logged; multiple
        // NULL tokens are still allowed.
        var indexes = new[] {
            "CREATE INDEX IF NOT EXISTS \"IX_AnalysisCriteria_AnalysisSetId\" ON \"AnalysisCriteria\" (\"AnalysisSetId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_AnalysisFeatures_AnalysisSetId\" ON \"AnalysisFeatures\" (\"AnalysisSetId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_AnalysisSets_HostProjectId\" ON \"AnalysisSets\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_BackgroundFiles_HostLayerId\" ON \"BackgroundFiles\" (\"HostLayerId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_CommandHistory_HostProjectId\" ON \"CommandHistory\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_Decorations_HostProjectId\" ON \"Decorations\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_Drawings_HostProjectId\" ON \"Drawings\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_EncumberanceResults_ProjectId\" ON \"EncumberanceResults\" (\"ProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_FeatureAttributes_HostFeatureId\" ON \"FeatureAttributes\" (\"HostFeatureId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_FeatureFaces_ParentFeatureId\" ON \"FeatureFaces\" (\"ParentFeatureId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_MapFeatures_HostProjectId\" ON \"MapFeatures\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_MapFeatures_LayerId\" ON \"MapFeatures\" (\"LayerId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_MapLayers_HostProjectId\" ON \"MapLayers\" (\"HostProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_ProjectUsers_ProjectId\" ON \"ProjectUsers\" (\"ProjectId\")",
            "CREATE INDEX IF NOT EXISTS \"IX_ProjectUsers_UserId\" ON \"ProjectUsers\" (\"UserId\")",
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Projects_ShareToken\" ON \"Projects\" (\"ShareToken\")",
        };

        foreach (var idx in indexes)
        {
            await ExecuteSqlSafeAsync(conn, idx, ct);
        }
    }

    /// <summary>
    /// Adds tables, a column and identity settings that the copied source does not have. CREATE
    /// TABLE IF NOT EXISTS and ADD COLUMN IF NOT EXISTS make these no-ops on a rerun, and failures
    /// are only logged.
    /// </summary>
    private async Task AddMissingSchemaAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        await ExecuteSqlSafeAsync(conn, @"
            CREATE TABLE IF NOT EXISTS ""Customers"" (
                ""Id"" uuid NOT NULL,
                ""Name"" text NOT NULL,
                ""Active"" boolean NOT NULL,
                ""LicenseToken"" text,
                ""LicenseData"" text,
                ""LicenseLastChecked"" timestamp with time zone,
                CONSTRAINT ""PK_Customers"" PRIMARY KEY (""Id"")
            )", ct);

        // Nullable, so existing Users rows receive NULL.
        await ExecuteSqlSafeAsync(conn, "ALTER TABLE \"Users\" ADD COLUMN IF NOT EXISTS \"CustomerId\" uuid", ct);

        await ExecuteSqlSafeAsync(conn, @"
            CREATE TABLE IF NOT EXISTS ""PlanningCalculationResults"" (
                ""Id"" integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                ""PlanningEs"" text NOT NULL,
                ""PesFaceId"" uuid NOT NULL,
                ""AnalysisTimestamp"" timestamp with time zone NOT NULL,
                ""Selected"" boolean NOT NULL,
                ""FeatureId"" integer NOT NULL,
                ""ProjectId"" uuid NOT NULL,
                ""PesId"" uuid NOT NULL,
                ""SitedHzdId"" uuid NOT NULL,
                ""Name"" varchar(30) NOT NULL,
                ""Value"" varchar(20) NOT NULL,
                ""Units"" varchar(10) NOT NULL,
                ""IsViolation"" boolean NOT NULL,
                ""ExposureType"" varchar(10) NOT NULL,
                ""PesAnalysisCode"" varchar(10) NOT NULL,
                ""EsAnalysisCode"" varchar(10) NOT NULL,
                ""GoverningCriteria"" varchar(200) NOT NULL,
                ""CriteriaVersion"" varchar(10) NOT NULL,
                ""Shape"" geometry,
                ""DimensionLine"" geometry,
                ""DimensionLinePosition"" integer,
                ""DimensionText"" varchar(120),
                ""DimensionTextPosition"" integer,
                ""SitedExplosiveId"" uuid
            )", ct);

        await ExecuteSqlSafeAsync(conn, @"
            CREATE TABLE IF NOT EXISTS ""PesEsCalculationResults"" (
                ""Id"" integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                ""EncumberanceiD"" integer NOT NULL,
                ""AnalysisTimestamp"" timestamp with time zone NOT NULL,
                ""Selected"" boolean NOT NULL,
                ""FeatureId"" integer NOT NULL,
                ""ProjectId"" uuid NOT NULL,
                ""PesId"" uuid NOT NULL,
                ""SitedHzdId"" uuid NOT NULL,
                ""Name"" varchar(30) NOT NULL,
                ""Value"" varchar(20) NOT NULL,
                ""Units"" varchar(10) NOT NULL,
                ""IsViolation"" boolean NOT NULL,
                ""ExposureType"" varchar(10) NOT NULL,
                ""PesAnalysisCode"" varchar(10) NOT NULL,
                ""EsAnalysisCode"" varchar(10) NOT NULL,
                ""GoverningCriteria"" varchar(200) NOT NULL,
                ""CriteriaVersion"" varchar(10) NOT NULL,
                ""Shape"" geometry,
                ""DimensionLine"" geometry,
                ""DimensionLinePosition"" integer,
                ""DimensionText"" varchar(120),
                ""DimensionTextPosition"" integer,
                ""AnalysisFeatureId"" integer,
                ""SitedExplosiveId"" uuid
            )", ct);

        // Makes the existing Id column an identity and moves its sequence past the copied data.
        // With a highest Id of 57, setval(..., 58, false) makes the next generated Id 58; an empty
        // table gives 1. The table name is double-quoted inside pg_get_serial_sequence's text
        // argument because that text is read as an identifier and would otherwise be lowercased.
        var identityTables = new[] { "AnalysisCriteria", "AnalysisErrors", "AnalysisFeatures", "AnalysisSets", "EncumberanceResults" };
        foreach (var table in identityTables)
        {
            await ExecuteSqlSafeAsync(conn, $@"
                ALTER TABLE ""{table}"" ALTER COLUMN ""Id"" ADD GENERATED BY DEFAULT AS IDENTITY;
                SELECT setval(pg_get_serial_sequence('""{table}""', 'Id'), COALESCE((SELECT MAX(""Id"") FROM ""{table}""), 0) + 1, false)", ct);
        }

        // Same identity and sequence step for the Index column. These tables have no primary key
        // on Index, so the ALTER succeeds only where the source column was NOT NULL.
        var indexTables = new[] { "BackgroundFiles", "Decorations", "Drawings", "ExplosiveAttributes", "FeatureAttributes",
            "FeatureCats", "FeatureFaces", "FeatureRelationships", "MapFeatures", "MapLayers", "ProjectAttributes",
            "ProjectCriteria", "Projects", "SitedExplosives" };
        foreach (var table in indexTables)
        {
            await ExecuteSqlSafeAsync(conn, $@"
                ALTER TABLE ""{table}"" ALTER COLUMN ""Index"" ADD GENERATED BY DEFAULT AS IDENTITY;
                SELECT setval(pg_get_serial_sequence('""{table}""', 'Index'), COALESCE((SELECT MAX(""Index"") FROM ""{table}""), 0) + 1, false)", ct);
        }
    }

    /// <summary>
    /// Inserts the two migration rows with ON CONFLICT DO NOTHING, so rows already present are kept
    /// and a rerun adds nothing.
    /// </summary>
    private async Task MarkMigrationsAppliedAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        await ExecuteSqlSafeAsync(conn, @"
            INSERT INTO ""__EFMigrationsHistory"" (""MigrationId"", ""ProductVersion"")
            VALUES
                ('20260129030358_InitialCreate', '9.0.9'),
                ('20260129030411_InitialBasemaps', '9.0.9')
            ON CONFLICT DO NOTHING", ct);
    }

    /// <summary>
    /// Runs sql only when information_schema lists a table with exactly that name; errors from sql
    /// itself are not caught. The scalar comes back as a boxed bool, and the is true pattern treats
    /// null or false as absent.
    /// </summary>
    private async Task ExecuteSqlIfTableExistsAsync(NpgsqlConnection conn, string table, string sql, CancellationToken ct)
    {
        await using var checkCmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = @table)", conn);
        checkCmd.Parameters.AddWithValue("table", table);
        var exists = await checkCmd.ExecuteScalarAsync(ct);
        if (exists is true)
        {
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 600;
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Runs sql and logs any exception at Debug level instead of throwing, so an expected failure,
    /// such as adding a key that already exists, does not stop the migration. Only the first 100
    /// characters of sql are logged, so a 250-character statement is cut to 100. With no
    /// transaction open, a failed statement does not block the next one on the same connection.
    /// </summary>
    private async Task ExecuteSqlSafeAsync(NpgsqlConnection conn, string sql, CancellationToken ct)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 600;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "SQL execution note (may be expected): {Sql}", sql.Substring(0, Math.Min(100, sql.Length)));
        }
    }

    /// <summary>
    /// One row of the sys.columns query. MaxLength, Precision and Scale feed MssqlToPgType, and
    /// IsNullable decides whether NOT NULL is written.
    /// </summary>
    private class ColumnInfo
    {
        public string Name { get; set; } = "";
        public string TypeName { get; set; } = "";
        public short MaxLength { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public bool IsNullable { get; set; }
    }
}
