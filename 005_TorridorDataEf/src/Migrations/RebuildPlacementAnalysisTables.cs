/*
 * Up discards the placement tables that AddPlacementAnalysis created, with any rows in them, by
 * replaying that migration's own drop operations. It then creates ten tables so each principal
 * exists before the tables whose keys refer to it, and adds the indexes last. Down drops through
 * the same helper and replays AddPlacementAnalysis's create operations, so a rollback restores the
 * older tables empty. Every table but PlacementAnalysisSets reaches the sets through a chain of
 * cascading keys, and the sets cascade from Projects; keys into MapFeatures, FeatureFaces,
 * SitedExplosives and OperatingLines do not cascade and block deleting the rows they reference.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// Replaces the placement analysis tables that AddPlacementAnalysis created with the tables the
/// model maps. Apart from the keys and the id columns that link the tables, the two layouts have
/// different columns (for example Label, ExpectedRunCount and Documents there, Name, Status and
/// PlacementRendererDef in the model), so the application could not read or write rows of the
/// tables as AddPlacementAnalysis leaves them, and no column carries a value the model would
/// recognise. The tables are therefore dropped and created again rather than altered column by
/// column.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260915120100_RebuildPlacementAnalysisTables")]
public class RebuildPlacementAnalysisTables : Migration
{
    /// <summary>
    /// Operations are queued on the builder in call order, so the replayed drops are executed
    /// before any CreateTable below.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropped children first, in the order AddPlacementAnalysis.Down uses, so no foreign key
        // blocks a drop.
        DropPlacementTables(migrationBuilder);

        // Created principals first: each table exists before any table whose key refers to it.
        migrationBuilder.CreateTable(
            name: "PlacementAnalysisSets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                BatchId = table.Column<int>(type: "integer", nullable: true),
                RequestDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                PlacementRendererDef = table.Column<string>(type: "jsonb", nullable: true),
                PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                LastProjectEditTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                IsStale = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                // The uuid key has no database default, so the application supplies Id. Every
                // table here works this way except PlacementCalculationResults, whose integer Id
                // is generated.
                table.PrimaryKey("PK_PlacementAnalysisSets", x => x.Id);
                // This is the one cascading key from the placement tables into the rest of the
                // schema: deleting a project deletes its sets and, through the chains below, every
                // placement row under them.
                table.ForeignKey(
                    name: "FK_PlacementAnalysisSets_Projects_HostProjectId",
                    column: x => x.HostProjectId,
                    principalTable: "Projects",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Created second, because its key refers to PlacementAnalysisSets and the six tables keyed
        // to PlacementFeatures below need it to exist.
        migrationBuilder.CreateTable(
            name: "PlacementFeatures",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                PlacementAnalysisSetId = table.Column<Guid>(type: "uuid", nullable: false),
                FrontSide = table.Column<int>(type: "integer", nullable: true),
                CustomStyle = table.Column<string>(type: "text", nullable: true),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatures", x => x.Id);
                // The name ends in '~' because EF Core cut it to PostgreSQL's 63-character
                // identifier limit. A later migration that drops or renames this key must use the
                // truncated form, and the same holds for every name below that ends in '~'.
                table.ForeignKey(
                    name: "FK_PlacementFeatures_PlacementAnalysisSets_PlacementAnalysisSe~",
                    column: x => x.PlacementAnalysisSetId,
                    principalTable: "PlacementAnalysisSets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Attributes, categories and faces each belong to one placement feature through a
        // cascading key and are deleted with it.
        migrationBuilder.CreateTable(
            name: "PlacementFeatureAttributes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Criteria = table.Column<string>(type: "text", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                Value = table.Column<string>(type: "text", nullable: false),
                HostFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatureAttributes", x => x.Id);
                // This table links through HostFeatureId rather than PlacementFeatureId; the index
                // on it is created near the end of Up.
                table.ForeignKey(
                    name: "FK_PlacementFeatureAttributes_PlacementFeatures_HostFeatureId",
                    column: x => x.HostFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Like the attribute table, but Justification and Notes are optional while Cat and
        // Criteria are required.
        migrationBuilder.CreateTable(
            name: "PlacementFeatureCats",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Cat = table.Column<string>(type: "text", nullable: false),
                Criteria = table.Column<string>(type: "text", nullable: false),
                Justification = table.Column<string>(type: "text", nullable: true),
                Notes = table.Column<string>(type: "text", nullable: true),
                HostFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatureCats", x => x.Id);
                table.ForeignKey(
                    name: "FK_PlacementFeatureCats_PlacementFeatures_HostFeatureId",
                    column: x => x.HostFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // All four shape columns are nullable, so a face row may hold any subset of its
        // geometries. Segment, Criteria and Barricaded are optional too, while FaceType and
        // Exposure must be set.
        migrationBuilder.CreateTable(
            name: "PlacementFeatureFaces",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                FaceType = table.Column<int>(type: "integer", nullable: false),
                Criteria = table.Column<string>(type: "text", nullable: true),
                Segment = table.Column<int>(type: "integer", nullable: true),
                FaceShape = table.Column<Geometry>(type: "geometry", nullable: true),
                CrownShape = table.Column<Geometry>(type: "geometry", nullable: true),
                PesSearchZoneShape = table.Column<Geometry>(type: "geometry", nullable: true),
                EsSearchZoneShape = table.Column<Geometry>(type: "geometry", nullable: true),
                Barricaded = table.Column<bool>(type: "boolean", nullable: true),
                Exposure = table.Column<int>(type: "integer", nullable: false),
                ParentFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatureFaces", x => x.Id);
                // The link column here is ParentFeatureId; its index is created with the others at
                // the end of Up.
                table.ForeignKey(
                    name: "FK_PlacementFeatureFaces_PlacementFeatures_ParentFeatureId",
                    column: x => x.ParentFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Links a placement feature to an existing operating line; the unique index created below
        // admits each feature and line pair only once.
        migrationBuilder.CreateTable(
            name: "PlacementFeatureOperatingLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                OperatingLineId = table.Column<Guid>(type: "uuid", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatureOperatingLines", x => x.Id);
                // With no onDelete, an operating line cannot be deleted while any placement
                // feature still lists it.
                table.ForeignKey(
                    name: "FK_PlacementFeatureOperatingLines_OperatingLines_OperatingLine~",
                    column: x => x.OperatingLineId,
                    principalTable: "OperatingLines",
                    principalColumn: "Id");
                // Deleting the placement feature removes its link rows but leaves the operating
                // lines themselves.
                table.ForeignKey(
                    name: "FK_PlacementFeatureOperatingLines_PlacementFeatures_PlacementF~",
                    column: x => x.PlacementFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Pairs a placement feature with an existing map feature. Criteria, Name and Value may be
        // null, while Direction and IsUserOverridden are required.
        migrationBuilder.CreateTable(
            name: "PlacementFeatureRelationships",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                OpposingFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                Criteria = table.Column<string>(type: "text", nullable: true),
                Name = table.Column<string>(type: "text", nullable: true),
                Direction = table.Column<int>(type: "integer", nullable: false),
                Value = table.Column<string>(type: "text", nullable: true),
                IsUserOverridden = table.Column<bool>(type: "boolean", nullable: false),
                BuildBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementFeatureRelationships", x => x.Id);
                // A map feature named here as the opposing feature cannot be deleted until the
                // relationship row that names it is removed.
                table.ForeignKey(
                    name: "FK_PlacementFeatureRelationships_MapFeatures_OpposingFeatureId",
                    column: x => x.OpposingFeatureId,
                    principalTable: "MapFeatures",
                    principalColumn: "Id");
                // Relationships are deleted with their placement feature.
                table.ForeignKey(
                    name: "FK_PlacementFeatureRelationships_PlacementFeatures_PlacementFe~",
                    column: x => x.PlacementFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Created before PlacementCalculationResults and PlacementExplosiveAttributes, whose keys
        // refer to this table.
        migrationBuilder.CreateTable(
            name: "PlacementSitedExplosives",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                Criteria = table.Column<string>(type: "text", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                DisplayName = table.Column<string>(type: "text", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementSitedExplosives", x => x.Id);
                // Sited explosives are deleted with their placement feature and, through it, with
                // the set and project.
                table.ForeignKey(
                    name: "FK_PlacementSitedExplosives_PlacementFeatures_PlacementFeature~",
                    column: x => x.PlacementFeatureId,
                    principalTable: "PlacementFeatures",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Created after every placement table it refers to. Of its six foreign keys, three cascade
        // from placement tables (set, face and explosive) and three point into main tables without
        // cascade. Criteria, Name and Value are capped at 50, 30 and 20 characters, and PostgreSQL
        // rejects a longer string on insert rather than cutting it.
        migrationBuilder.CreateTable(
            name: "PlacementCalculationResults",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                PlacementAnalysisSetId = table.Column<Guid>(type: "uuid", nullable: false),
                PlacementFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                OpposingFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                OpposingFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                SitedExplosiveId = table.Column<Guid>(type: "uuid", nullable: true),
                OpposingSitedExplosiveId = table.Column<Guid>(type: "uuid", nullable: true),
                Direction = table.Column<int>(type: "integer", nullable: false),
                Criteria = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                Name = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                Value = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                Units = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                ExposureType = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                GoverningCriteria = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                CriteriaVersion = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                Shape = table.Column<Geometry>(type: "geometry", nullable: true),
                DimensionLine = table.Column<Geometry>(type: "geometry", nullable: true),
                DimensionLinePosition = table.Column<int>(type: "integer", nullable: true),
                DimensionText = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                DimensionTextPosition = table.Column<int>(type: "integer", nullable: true),
                Selected = table.Column<bool>(type: "boolean", nullable: false),
                AnalysisTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The integer identity is generated by the database when an insert leaves Id
                // unset; a by-default identity still accepts an explicit value.
                table.PrimaryKey("PK_PlacementCalculationResults", x => x.Id);
                // Opposing faces and features point into the main FeatureFaces and MapFeatures
                // tables without cascade, so those rows cannot be deleted while a result names
                // them.
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_FeatureFaces_OpposingFaceId",
                    column: x => x.OpposingFaceId,
                    principalTable: "FeatureFaces",
                    principalColumn: "Id");
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_MapFeatures_OpposingFeatureId",
                    column: x => x.OpposingFeatureId,
                    principalTable: "MapFeatures",
                    principalColumn: "Id");
                // A result can be reached by three cascade paths: from its set, its placement face
                // and its placement explosive. PostgreSQL accepts such overlapping cascade paths.
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_PlacementAnalysisSets_Placement~",
                    column: x => x.PlacementAnalysisSetId,
                    principalTable: "PlacementAnalysisSets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a placement face removes every result computed for it.
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_PlacementFeatureFaces_Placement~",
                    column: x => x.PlacementFaceId,
                    principalTable: "PlacementFeatureFaces",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // SitedExplosiveId is nullable. A null value is not checked against
                // PlacementSitedExplosives, and a set value cascades from it.
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_PlacementSitedExplosives_SitedE~",
                    column: x => x.SitedExplosiveId,
                    principalTable: "PlacementSitedExplosives",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The opposing explosive lives in the main SitedExplosives table; the column is
                // nullable and the key does not cascade.
                table.ForeignKey(
                    name: "FK_PlacementCalculationResults_SitedExplosives_OpposingSitedEx~",
                    column: x => x.OpposingSitedExplosiveId,
                    principalTable: "SitedExplosives",
                    principalColumn: "Id");
            });

        // Created last, since its key refers to PlacementSitedExplosives.
        migrationBuilder.CreateTable(
            name: "PlacementExplosiveAttributes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "text", nullable: false),
                Value = table.Column<string>(type: "text", nullable: false),
                HostExplosiveId = table.Column<Guid>(type: "uuid", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlacementExplosiveAttributes", x => x.Id);
                // Attribute rows go with their explosive, which goes with its placement feature,
                // set and project in turn.
                table.ForeignKey(
                    name: "FK_PlacementExplosiveAttributes_PlacementSitedExplosives_HostE~",
                    column: x => x.HostExplosiveId,
                    principalTable: "PlacementSitedExplosives",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // PostgreSQL indexes no foreign-key column by itself; these single-column indexes let
        // joins and cascades find child rows without a scan.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementAnalysisSets_HostProjectId",
            table: "PlacementAnalysisSets",
            column: "HostProjectId");

        // Lets the NO ACTION check find referencing results quickly when a row in FeatureFaces is
        // deleted.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_OpposingFaceId",
            table: "PlacementCalculationResults",
            column: "OpposingFaceId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_OpposingFeatureId",
            table: "PlacementCalculationResults",
            column: "OpposingFeatureId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_OpposingSitedExplosiveId",
            table: "PlacementCalculationResults",
            column: "OpposingSitedExplosiveId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_PlacementAnalysisSetId",
            table: "PlacementCalculationResults",
            column: "PlacementAnalysisSetId");

        // Serves reading one set's results narrowed by Criteria.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_PlacementAnalysisSetId_Criteria",
            table: "PlacementCalculationResults",
            columns: new[] { "PlacementAnalysisSetId", "Criteria" });

        // Serves reading one set's results against a given opposing feature.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_PlacementAnalysisSetId_Opposing~",
            table: "PlacementCalculationResults",
            columns: new[] { "PlacementAnalysisSetId", "OpposingFeatureId" });

        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_PlacementFaceId",
            table: "PlacementCalculationResults",
            column: "PlacementFaceId");

        // ProjectId on results carries no foreign key; this index serves filtering results by
        // project.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_ProjectId",
            table: "PlacementCalculationResults",
            column: "ProjectId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementCalculationResults_SitedExplosiveId",
            table: "PlacementCalculationResults",
            column: "SitedExplosiveId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementExplosiveAttributes_HostExplosiveId",
            table: "PlacementExplosiveAttributes",
            column: "HostExplosiveId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureAttributes_HostFeatureId",
            table: "PlacementFeatureAttributes",
            column: "HostFeatureId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureCats_HostFeatureId",
            table: "PlacementFeatureCats",
            column: "HostFeatureId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureFaces_ParentFeatureId",
            table: "PlacementFeatureFaces",
            column: "ParentFeatureId");

        // Lets the NO ACTION check find referencing rows quickly when an operating line is
        // deleted.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureOperatingLines_OperatingLineId",
            table: "PlacementFeatureOperatingLines",
            column: "OperatingLineId");

        // Unique: inserting the same placement feature and operating line twice fails, so code
        // adding a link must check for an existing one or expect the error.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureOperatingLines_PlacementFeatureId_Operating~",
            table: "PlacementFeatureOperatingLines",
            columns: new[] { "PlacementFeatureId", "OperatingLineId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureOperatingLines_ProjectId",
            table: "PlacementFeatureOperatingLines",
            column: "ProjectId");

        // BuildBatchId has no foreign key; this index serves finding the relationships that carry
        // a given batch id.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureRelationships_BuildBatchId",
            table: "PlacementFeatureRelationships",
            column: "BuildBatchId");

        // Serves joins to MapFeatures and the NO ACTION check when a map feature is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureRelationships_OpposingFeatureId",
            table: "PlacementFeatureRelationships",
            column: "OpposingFeatureId");

        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatureRelationships_PlacementFeatureId",
            table: "PlacementFeatureRelationships",
            column: "PlacementFeatureId");

        // Unique: a set can hold at most one placement feature, so inserting a second feature for
        // the same set fails. The index also serves the cascade from the set.
        migrationBuilder.CreateIndex(
            name: "IX_PlacementFeatures_PlacementAnalysisSetId",
            table: "PlacementFeatures",
            column: "PlacementAnalysisSetId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PlacementSitedExplosives_PlacementFeatureId",
            table: "PlacementSitedExplosives",
            column: "PlacementFeatureId");
    }

    /// <summary>
    /// Rolling back loses every row in the ten tables Up created. Migration.UpOperations builds its
    /// own builder from the instance's ActiveProvider, so the replayed migration is given this
    /// builder's provider and produces the same operations its Up would.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Uses the same drop list that Up begins with, before the older definitions are replayed.
        DropPlacementTables(migrationBuilder);

        // Puts back the tables exactly as AddPlacementAnalysis creates them, by replaying that
        // migration's own operations, so the two definitions cannot drift apart.
        migrationBuilder.Operations.AddRange(
            new AddPlacementAnalysis { ActiveProvider = migrationBuilder.ActiveProvider }.UpOperations);
    }

    // The same tables, in the same children-first order, that AddPlacementAnalysis.Down drops.
    private static void DropPlacementTables(MigrationBuilder migrationBuilder)
        => migrationBuilder.Operations.AddRange(
            new AddPlacementAnalysis { ActiveProvider = migrationBuilder.ActiveProvider }.DownOperations);
}
