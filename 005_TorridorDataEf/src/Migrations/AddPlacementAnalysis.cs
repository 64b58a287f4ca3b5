/*
 * Creates, through an EF Core migration for PostgreSQL, ten tables for placement analysis with
 * their foreign keys, and then their indexes. Tables are created in dependency order, so each
 * principal table exists before any table whose foreign key points at it. Sets belong to existing
 * Projects, a feature belongs to a set, and faces, operating-line links, relationships, sited
 * explosives and attribute rows belong to a feature. PlacementCalculationResults joins a face, a
 * sited explosive and a set. Links between the new tables, and to Projects, cascade on delete.
 * Links to the existing MapFeatures, FeatureFaces and OperatingLines tables use NoAction.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Torridor.DataEf.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TorridorDbContext))]
    [Migration("20260501185707_AddPlacementAnalysis")]
    public partial class AddPlacementAnalysis : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is the root table of the schema, and each row is one analysis set owned by a
            // project. The database gives the uuid Id no default, so the inserting code supplies
            // it; EF Core generates Guid keys client-side by default. Documents is jsonb, so
            // PostgreSQL rejects text that is not valid JSON. CompletedRunCount and the last-batch
            // and last-completed dates stay null until set, while ExpectedRunCount is always
            // required.
            migrationBuilder.CreateTable(
                name: "PlacementAnalysisSets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExpectedRunCount = table.Column<int>(type: "integer", nullable: false),
                    CompletedRunCount = table.Column<int>(type: "integer", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastBatchDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastCompletedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Documents = table.Column<string>(type: "jsonb", nullable: true),
                    NotYetUsedBatchOutFolderId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdateDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsTest = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // PostgreSQL backs the primary key with a unique index, so no separate index
                    // on Id is created below.
                    table.PrimaryKey("PK_PlacementAnalysisSets", x => x.Id);
                    // Deleting a Projects row deletes its analysis sets. Through the cascades
                    // further down, it also deletes their features, faces, sited explosives and
                    // calculation results. HostProjectId is non-nullable, so every set must point
                    // at an existing project.
                    table.ForeignKey(
                        name: "FK_PlacementAnalysisSets_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one placement feature. PlacementAnalysisSetId is nullable, so a feature
            // may exist without a set. The unique index on that column at the end of Up lets each
            // set own at most one feature. SequenceNumber is an identity column: PostgreSQL fills
            // it from a sequence when an insert omits it, and it also accepts an explicit value.
            migrationBuilder.CreateTable(
                name: "PlacementFeatures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: true),
                    MapFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    HostFeature2Id = table.Column<int>(type: "integer", nullable: true),
                    Attribute2Text = table.Column<string>(type: "text", nullable: true),
                    PlacementAnalysisSetId = table.Column<Guid>(type: "uuid", nullable: true),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is Id alone; SequenceNumber is generated but carries no unique
                    // constraint.
                    table.PrimaryKey("PK_PlacementFeatures", x => x.Id);
                    // The name ends in "~" because EF Core cut it to PostgreSQL's 63-character
                    // identifier limit, so raw SQL naming this constraint must use the cut form. A
                    // null PlacementAnalysisSetId skips the foreign-key check, and such features
                    // are not reached by any set's cascade.
                    table.ForeignKey(
                        name: "FK_PlacementFeatures_PlacementAnalysisSets_PlacementAnalysisSe~",
                        column: x => x.PlacementAnalysisSetId,
                        principalTable: "PlacementAnalysisSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These attribute rows hang off a placement feature through HostFeatureId.
            // Attribute2Text, Attribute3Text and Attribute4Text are required, so every insert must
            // supply all three. RelatedPlacementFeatureId is a nullable uuid with no foreign key,
            // so the database does not check that it names an existing feature. HostFeatureId2 is
            // an identity integer filled from its own sequence when omitted.
            migrationBuilder.CreateTable(
                name: "PlacementFeatureAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Attribute2Text = table.Column<string>(type: "text", nullable: false),
                    Attribute3Text = table.Column<string>(type: "text", nullable: false),
                    Attribute4Text = table.Column<string>(type: "text", nullable: false),
                    HostFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelatedPlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    HostFeatureId2 = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is the uuid Id only; HostFeatureId2 is not part of it.
                    table.PrimaryKey("PK_PlacementFeatureAttributes", x => x.Id);
                    // Deleting a placement feature deletes its attribute rows. The HostFeatureId
                    // index created below lets this cascade find those rows without scanning the
                    // whole table.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureAttributes_PlacementFeatures_HostFeatureId",
                        column: x => x.HostFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table has the same shape as PlacementFeatureAttributes plus two more text
            // columns. Attribute2Text and Attribute3Text are required, while Attribute4Text and
            // Attribute5Text may be null. CategoryId has no foreign key here, and when an insert
            // omits it, PostgreSQL fills it from that column's own sequence.
            migrationBuilder.CreateTable(
                name: "PlacementFeatureCats",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Attribute2Text = table.Column<string>(type: "text", nullable: false),
                    Attribute3Text = table.Column<string>(type: "text", nullable: false),
                    Attribute4Text = table.Column<string>(type: "text", nullable: true),
                    Attribute5Text = table.Column<string>(type: "text", nullable: true),
                    HostFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelatedPlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    CategoryId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is Id; CategoryId is neither unique nor part of the key.
                    table.PrimaryKey("PK_PlacementFeatureCats", x => x.Id);
                    // The cascade ties these rows to the lifetime of their host placement feature.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureCats_PlacementFeatures_HostFeatureId",
                        column: x => x.HostFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one face of a placement feature, linked through ParentFeatureId. The
            // four geometry columns use the PostGIS geometry type, mapped to NetTopologySuite
            // Geometry, so PostGIS must be enabled before this table can be created. They are
            // declared without an SRID or subtype, so any geometry kind in any coordinate system
            // is accepted. HostMinimumSafeDistance is required, while SiteDistance and Visible may
            // be null. MapFeatureFaceId is a plain integer with no foreign key.
            migrationBuilder.CreateTable(
                name: "PlacementFeatureFaces",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SideText = table.Column<string>(type: "text", nullable: false),
                    MapFeatureFaceId = table.Column<int>(type: "integer", nullable: false),
                    TierSetText = table.Column<string>(type: "text", nullable: true),
                    SiteDistance = table.Column<int>(type: "integer", nullable: true),
                    Geometry = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    Geometry2 = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    PlacementFeaturePlotData = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    PlacementFeaturePlanData = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    Visible = table.Column<bool>(type: "boolean", nullable: true),
                    HostMinimumSafeDistance = table.Column<int>(type: "integer", nullable: false),
                    ParentFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelatedPlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is Id; SequenceNumber comes from its own identity sequence but has
                    // no unique constraint.
                    table.PrimaryKey("PK_PlacementFeatureFaces", x => x.Id);
                    // Deleting a placement feature deletes its faces. That delete in turn cascades
                    // to PlacementCalculationResults rows that reference those faces through
                    // PlacementFaceId.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureFaces_PlacementFeatures_ParentFeatureId",
                        column: x => x.ParentFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These are link rows between placement features and existing OperatingLines rows. The
            // unique index on (PlacementFeatureId, OperatingLineId) created later allows each pair
            // only once. ProjectId has no foreign key, so it is not checked against Projects; it
            // is only indexed for lookups.
            migrationBuilder.CreateTable(
                name: "PlacementFeatureOperatingLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    OperatingLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelatedPlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The primary key is the uuid Id, which is separate from the unique feature
                    // and line pair.
                    table.PrimaryKey("PK_PlacementFeatureOperatingLines", x => x.Id);
                    // With NoAction, an OperatingLines row cannot be deleted while any link row
                    // references it. PostgreSQL rejects that delete at the end of the statement
                    // instead of removing the links, so the links must be removed first.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureOperatingLines_OperatingLines_OperatingLine~",
                        column: x => x.OperatingLineId,
                        principalTable: "OperatingLines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // In the other direction the link cascades: deleting a placement feature
                    // removes its links but leaves the operating lines themselves in place.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureOperatingLines_PlacementFeatures_PlacementF~",
                        column: x => x.PlacementFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row relates a placement feature to an optional existing MapFeatures row, tagged
            // with a RuleId and a RuleVersion. RuleId and BuildBatchId have no foreign key, so the
            // database does not check them. RuleVersion is an identity column: when an insert
            // omits it, PostgreSQL assigns the next value from one sequence that counts across the
            // whole table. RelationshipType and IsActive are required.
            migrationBuilder.CreateTable(
                name: "PlacementFeatureRelationships",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExplosivesText = table.Column<string>(type: "text", nullable: true),
                    RelationshipType = table.Column<string>(type: "text", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    BuildBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    OpposingFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    RuleVersion = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is Id, and no uniqueness is enforced on the pair of feature and
                    // opposing feature.
                    table.PrimaryKey("PK_PlacementFeatureRelationships", x => x.Id);
                    // OpposingFeatureId is nullable, so a relationship may have no opposing
                    // feature. When it is set, NoAction blocks deleting that MapFeatures row until
                    // the relationship is removed.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureRelationships_MapFeatures_OpposingFeatureId",
                        column: x => x.OpposingFeatureId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // This link cascades from the owning placement feature, so its relationships
                    // disappear with it.
                    table.ForeignKey(
                        name: "FK_PlacementFeatureRelationships_PlacementFeatures_PlacementFe~",
                        column: x => x.PlacementFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is an explosive sited on a placement feature. TempMassKg and
            // TempMassKgVariance are required text, so the database neither checks that they hold
            // numbers nor compares them numerically; in text order "10" sorts before "9".
            // BuildRunId is a nullable uuid with no foreign key. SiteMapFeatureSetCategoryId is an
            // identity integer filled from its own sequence.
            migrationBuilder.CreateTable(
                name: "PlacementSitedExplosives",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacementType = table.Column<string>(type: "text", nullable: false),
                    TempMassKg = table.Column<string>(type: "text", nullable: false),
                    TempMassKgVariance = table.Column<string>(type: "text", nullable: false),
                    BuildRunId = table.Column<Guid>(type: "uuid", nullable: true),
                    SiteMapFeatureSetCategoryId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // The key is Id. PlacementCalculationResults and PlacementExplosiveAttributes
                    // both point at it, so this table must exist before either of them is created.
                    table.PrimaryKey("PK_PlacementSitedExplosives", x => x.Id);
                    // Deleting a placement feature deletes its sited explosives, and that delete
                    // cascades to their calculation results and explosive attributes.
                    table.ForeignKey(
                        name: "FK_PlacementSitedExplosives_PlacementFeatures_PlacementFeature~",
                        column: x => x.PlacementFeatureId,
                        principalTable: "PlacementFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties a placement face and a sited explosive within a set to an opposing map
            // feature and face. Unlike every other table here, the key Id is an integer identity,
            // so PostgreSQL assigns it on insert. The string columns have maximum lengths, such as
            // 50 for ExplosiveName and 120 for ErrorMessage, and PostgreSQL rejects a longer value
            // instead of cutting it. ProjectId has no foreign key.
            migrationBuilder.CreateTable(
                name: "PlacementCalculationResults",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PlacementFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SitedExplosiveId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacementAnalysisSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpposingFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpposingFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExplosiveName = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    QdText = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    ResultStatus = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Criteria = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    EffectTypeName = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    FaceSetName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    DistanceText = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Geometry = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    OpposingGeometry = table.Column<NetTopologySuite.Geometries.Geometry>(type: "geometry", nullable: true),
                    Distance = table.Column<int>(type: "integer", nullable: true),
                    ErrorMessage = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Qd = table.Column<int>(type: "integer", nullable: true),
                    Protects = table.Column<bool>(type: "boolean", nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the integer Id; because it is IdentityByDefault, an explicit Id
                    // may also be inserted.
                    table.PrimaryKey("PK_PlacementCalculationResults", x => x.Id);
                    // OpposingFaceId points at the existing FeatureFaces table, not at
                    // PlacementFeatureFaces. With NoAction, a FeatureFaces row cannot be deleted
                    // while any result references it.
                    table.ForeignKey(
                        name: "FK_PlacementCalculationResults_FeatureFaces_OpposingFaceId",
                        column: x => x.OpposingFaceId,
                        principalTable: "FeatureFaces",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // The same NoAction rule holds for the opposing MapFeatures row.
                    // OpposingFeatureId and OpposingFaceId are both required, so every result must
                    // name existing rows in both tables.
                    table.ForeignKey(
                        name: "FK_PlacementCalculationResults_MapFeatures_OpposingFeatureId",
                        column: x => x.OpposingFeatureId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // This is a direct cascade from the analysis set. A result can also be reached
                    // through its face and through its sited explosive, each of which hangs off a
                    // feature that hangs off a set. PostgreSQL accepts these multiple cascade
                    // paths, and deleting the set removes the result either way.
                    table.ForeignKey(
                        name: "FK_PlacementCalculationResults_PlacementAnalysisSets_Placement~",
                        column: x => x.PlacementAnalysisSetId,
                        principalTable: "PlacementAnalysisSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the placement face removes its results.
                    table.ForeignKey(
                        name: "FK_PlacementCalculationResults_PlacementFeatureFaces_Placement~",
                        column: x => x.PlacementFaceId,
                        principalTable: "PlacementFeatureFaces",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the sited explosive removes its results. With all three cascades, a
                    // result exists only as long as its set, its face and its explosive all exist.
                    table.ForeignKey(
                        name: "FK_PlacementCalculationResults_PlacementSitedExplosives_SitedE~",
                        column: x => x.SitedExplosiveId,
                        principalTable: "PlacementSitedExplosives",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These attribute rows belong to a sited explosive through HostExplosiveId, so this
            // table is created after PlacementSitedExplosives. Attribute4Text and Attribute5Text
            // are required. HostExplosive2Id is an identity integer. RelatedPlacementFeatureId is
            // a nullable uuid with no foreign key.
            migrationBuilder.CreateTable(
                name: "PlacementExplosiveAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Attribute4Text = table.Column<string>(type: "text", nullable: false),
                    Attribute5Text = table.Column<string>(type: "text", nullable: false),
                    HostExplosiveId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelatedPlacementFeatureId = table.Column<Guid>(type: "uuid", nullable: true),
                    HostExplosive2Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlacementExplosiveAttributes", x => x.Id);
                    // This link cascades from the sited explosive, so these rows go when the
                    // explosive, its feature, set or project is deleted.
                    table.ForeignKey(
                        name: "FK_PlacementExplosiveAttributes_PlacementSitedExplosives_HostE~",
                        column: x => x.HostExplosiveId,
                        principalTable: "PlacementSitedExplosives",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes are created only after all tables exist. PostgreSQL does not index
            // foreign-key columns on its own. Without these indexes, joins and the child-table
            // checks run by cascading or NoAction deletes would scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementAnalysisSets_HostProjectId",
                table: "PlacementAnalysisSets",
                column: "HostProjectId");

            // This index lets a delete of a FeatureFaces row check for referencing results without
            // a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_OpposingFaceId",
                table: "PlacementCalculationResults",
                column: "OpposingFaceId");

            // This index serves the NoAction check when a MapFeatures row is deleted, and lookups
            // of results by opposing feature.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_OpposingFeatureId",
                table: "PlacementCalculationResults",
                column: "OpposingFeatureId");

            // This index serves lookups, and the cascade delete, of all results in one set.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_PlacementAnalysisSetId",
                table: "PlacementCalculationResults",
                column: "PlacementAnalysisSetId");

            // This composite index serves queries that filter one set's results by Criteria.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_PlacementAnalysisSetId_Criteria",
                table: "PlacementCalculationResults",
                columns: new[] { "PlacementAnalysisSetId", "Criteria" });

            // This composite index serves queries for one set's results against one opposing
            // feature.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_PlacementAnalysisSetId_Opposing~",
                table: "PlacementCalculationResults",
                columns: new[] { "PlacementAnalysisSetId", "OpposingFeatureId" });

            // This index supports the cascade from a deleted placement face.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_PlacementFaceId",
                table: "PlacementCalculationResults",
                column: "PlacementFaceId");

            // ProjectId has no foreign key, so this index only speeds filtering results by
            // project.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_ProjectId",
                table: "PlacementCalculationResults",
                column: "ProjectId");

            // This index supports the cascade from a deleted sited explosive.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementCalculationResults_SitedExplosiveId",
                table: "PlacementCalculationResults",
                column: "SitedExplosiveId");

            // This index finds an explosive's attribute rows and supports their cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementExplosiveAttributes_HostExplosiveId",
                table: "PlacementExplosiveAttributes",
                column: "HostExplosiveId");

            // This index finds a feature's attribute rows and supports their cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureAttributes_HostFeatureId",
                table: "PlacementFeatureAttributes",
                column: "HostFeatureId");

            // This index finds a feature's PlacementFeatureCats rows and supports their cascade
            // delete.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureCats_HostFeatureId",
                table: "PlacementFeatureCats",
                column: "HostFeatureId");

            // This index finds a feature's faces and supports the cascade that deletes them.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureFaces_ParentFeatureId",
                table: "PlacementFeatureFaces",
                column: "ParentFeatureId");

            // This index serves the NoAction check when an OperatingLines row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureOperatingLines_OperatingLineId",
                table: "PlacementFeatureOperatingLines",
                column: "OperatingLineId");

            // Because this index is unique, a second link between the same feature and operating
            // line fails with a unique-violation error. Its leading PlacementFeatureId column also
            // lets lookups by feature alone use it.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureOperatingLines_PlacementFeatureId_Operating~",
                table: "PlacementFeatureOperatingLines",
                columns: new[] { "PlacementFeatureId", "OperatingLineId" },
                unique: true);

            // This non-unique index serves filtering operating-line links by project.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureOperatingLines_ProjectId",
                table: "PlacementFeatureOperatingLines",
                column: "ProjectId");

            // BuildBatchId has no foreign key, and this index speeds finding relationships by that
            // value.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureRelationships_BuildBatchId",
                table: "PlacementFeatureRelationships",
                column: "BuildBatchId");

            // This index speeds the NoAction check when a MapFeatures row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureRelationships_OpposingFeatureId",
                table: "PlacementFeatureRelationships",
                column: "OpposingFeatureId");

            // This index finds a feature's relationships and supports their cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatureRelationships_PlacementFeatureId",
                table: "PlacementFeatureRelationships",
                column: "PlacementFeatureId");

            // Because this index is unique, each set id appears on at most one placement feature,
            // and a second insert with the same PlacementAnalysisSetId fails. PostgreSQL does not
            // treat nulls as equal here, so any number of features may have no set.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementFeatures_PlacementAnalysisSetId",
                table: "PlacementFeatures",
                column: "PlacementAnalysisSetId",
                unique: true);

            // This index speeds the cascade from a placement feature to its sited explosives, and
            // lookups by feature.
            migrationBuilder.CreateIndex(
                name: "IX_PlacementSitedExplosives_PlacementFeatureId",
                table: "PlacementSitedExplosives",
                column: "PlacementFeatureId");
        }
    }
}
