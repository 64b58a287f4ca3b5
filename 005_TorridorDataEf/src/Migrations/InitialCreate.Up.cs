using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TorridorDbContext))]
    [Migration("20260129030358_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Creates every table that Down drops, with the columns, keys and indexes the model had at
        /// this step. Columns, indexes and tables that later migrations add are left to them, so
        /// that each later step applies cleanly on top of this one. The launcher's DataMigrator
        /// records this id for databases it copies from LocalDB, whose tables match this step.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostGIS must exist before the first geometry column is created. The annotation makes
            // the provider emit CREATE EXTENSION IF NOT EXISTS postgis, so a database where the
            // extension is already installed is left as it is.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:postgis", ",,");

            // BaseMapId has no identity annotation, unlike the integer keys below, so every insert
            // must supply its own id.
            migrationBuilder.CreateTable(
                name: "BaseMaps",
                columns: table => new
                {
                    BaseMapId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DefaultUrl = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BaseMaps", x => x.BaseMapId);
                });

            // Customers head the user chain: deleting one cascades to its Users, and from them to
            // Logins, ProjectUsers and ProjectAccessRequests. IsDefault is added later by
            // AddHostedImageryPreferencesSsoAndLayouts.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Active = table.Column<bool>(type: "boolean", nullable: false),
                    LicenseData = table.Column<string>(type: "text", nullable: true),
                    LicenseLastChecked = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // UserRequests stands alone: no key points to it and it points to nothing, so its rows
            // outlive any user or customer.
            migrationBuilder.CreateTable(
                name: "UserRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Handle = table.Column<string>(type: "text", nullable: false),
                    Email = table.Column<string>(type: "text", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Organization = table.Column<string>(type: "text", nullable: true),
                    AccountType = table.Column<int>(type: "integer", nullable: false),
                    LoginData = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserRequests", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Email = table.Column<string>(type: "text", nullable: true),
                    DefaultUnits = table.Column<int>(type: "integer", nullable: false),
                    SystemRole = table.Column<int>(type: "integer", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Organization = table.Column<string>(type: "text", nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // Required and cascading: every user belongs to one customer and is removed
                    // with it.
                    table.ForeignKey(
                        name: "FK_Users_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Logins",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountType = table.Column<int>(type: "integer", nullable: false),
                    LoginData = table.Column<string>(type: "text", nullable: false),
                    UserAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastLogin = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Logins", x => x.Id);
                    // Each login belongs to one user through UserAccountId and is deleted with
                    // that user.
                    table.ForeignKey(
                        name: "FK_Logins_Users_UserAccountId",
                        column: x => x.UserAccountId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Id is an identity, so inserts may leave it out and the database numbers the rows.
            // The key to AnalysisSets is added at the end of this method, because AnalysisSets is
            // created after this table.
            migrationBuilder.CreateTable(
                name: "AnalysisCriteria",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Criteria = table.Column<string>(type: "text", nullable: false),
                    AnalysisSetId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalysisCriteria", x => x.Id);
                });

            // FeatureId is an integer pointing at AnalysisFeatures.Id, not a map feature's uuid;
            // its cascading key is added at the end. ProjectId and PesId are indexed below but no
            // key uses them, so these rows go only through that cascade. Criteria and
            // AffectedEsIds start NOT NULL here; AnalysisResultOptionalColumns relaxes them.
            migrationBuilder.CreateTable(
                name: "AnalysisErrors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FeatureId = table.Column<int>(type: "integer", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    Checked = table.Column<bool>(type: "boolean", nullable: false),
                    EsId = table.Column<Guid>(type: "uuid", nullable: true),
                    AffectedEsIds = table.Column<Guid[]>(type: "uuid[]", nullable: false),
                    Occurrences = table.Column<int>(type: "integer", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalysisErrors", x => x.Id);
                });

            // Links an analysis set to a map feature by the feature's uuid. The set key cascades;
            // the feature key, added at the end, does not, so a map feature cannot be deleted
            // while rows here still name it.
            migrationBuilder.CreateTable(
                name: "AnalysisFeatures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FinishedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    StartedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AnalysisSetId = table.Column<int>(type: "integer", nullable: false),
                    FeatureId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalysisFeatures", x => x.Id);
                });

            // SpatialOnly is not created here; AddOperatingLines adds it.
            migrationBuilder.CreateTable(
                name: "AnalysisSets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    RequestDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    AnalysisDefaultValues = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a project cascades to its sets through the key added at the end,
                    // and from each set on to its criteria and analysis features.
                    table.PrimaryKey("PK_AnalysisSets", x => x.Id);
                });

            // HostLayerId cascades from MapLayers through the key added at the end. Index has no
            // identity annotation here, so inserts must set it; the same holds for Drawings,
            // ProjectCriteria and FeatureRelationships.
            migrationBuilder.CreateTable(
                name: "BackgroundFiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    HostLayerId = table.Column<Guid>(type: "uuid", nullable: false),
                    LayerData = table.Column<string>(type: "text", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackgroundFiles", x => x.Id);
                });

            // CommandHistory is created before Projects, which references it through LastCommandId.
            // Its own key to Projects (HostProjectId) is added at the end of this method, once
            // Projects exists; Down removes that key first to break the cycle.
            migrationBuilder.CreateTable(
                name: "CommandHistory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    CommandClass = table.Column<string>(type: "text", nullable: false),
                    PersistData = table.Column<string>(type: "text", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UserName = table.Column<string>(type: "text", nullable: false),
                    PreviousCommandId = table.Column<Guid>(type: "uuid", nullable: true),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommandHistory", x => x.Id);
                    // PreviousCommandId chains each command to the one before it. This self-key
                    // does not cascade, so a command still named as another row's previous command
                    // cannot be deleted by itself; PostgreSQL checks such keys when the statement
                    // ends, so a cascade that removes the whole chain at once passes.
                    table.ForeignKey(
                        name: "FK_CommandHistory_CommandHistory_PreviousCommandId",
                        column: x => x.PreviousCommandId,
                        principalTable: "CommandHistory",
                        principalColumn: "Id");
                });

            // ActiveBuildRunId is not created here; AddOperatingLines adds it.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    Srid = table.Column<int>(type: "integer", nullable: false),
                    ProjectionDef = table.Column<string>(type: "text", nullable: true),
                    DataMeasurementUnits = table.Column<int>(type: "integer", nullable: false),
                    BasemapId = table.Column<int>(type: "integer", nullable: true),
                    BaseMapUrl = table.Column<string>(type: "text", nullable: true),
                    GeographicOrigin = table.Column<Geometry>(type: "geometry", nullable: true),
                    DefaultZoom = table.Column<double>(type: "double precision", nullable: true),
                    InstallationName = table.Column<string>(type: "text", nullable: true),
                    InstallationDescription = table.Column<string>(type: "text", nullable: true),
                    ProjectLocation = table.Column<string>(type: "text", nullable: true),
                    Organization = table.Column<string>(type: "text", nullable: true),
                    SubmittalContactName = table.Column<string>(type: "text", nullable: true),
                    SubmittalContactTitle = table.Column<string>(type: "text", nullable: true),
                    SubmittalContactPhone = table.Column<string>(type: "text", nullable: true),
                    SubmittalContactEmail = table.Column<string>(type: "text", nullable: true),
                    SubmittalMailingAddress = table.Column<string>(type: "text", nullable: true),
                    FeatureLabels = table.Column<string>(type: "text", nullable: true),
                    FeatureLabelStyle = table.Column<string>(type: "text", nullable: true),
                    DecorationStyles = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    LastCommandId = table.Column<Guid>(type: "uuid", nullable: true),
                    AnalysisRendererDef = table.Column<string>(type: "text", nullable: true),
                    AnalysisDefaultValues = table.Column<int>(type: "integer", nullable: true),
                    ShareToken = table.Column<string>(type: "text", nullable: true),
                    ShareMemo = table.Column<string>(type: "text", nullable: true),
                    ShareExpires = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    // Index is an identity by default, as on the other tables with the annotation:
                    // the database fills it when an insert leaves it out, keeps explicit values,
                    // and nothing makes it unique.
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // BasemapId and LastCommandId are optional and neither cascades: a base map or
                    // a command cannot be deleted while a project still names it.
                    table.ForeignKey(
                        name: "FK_Projects_BaseMaps_BasemapId",
                        column: x => x.BasemapId,
                        principalTable: "BaseMaps",
                        principalColumn: "BaseMapId");
                    // This key is the reason CommandHistory has to exist before Projects.
                    table.ForeignKey(
                        name: "FK_Projects_CommandHistory_LastCommandId",
                        column: x => x.LastCommandId,
                        principalTable: "CommandHistory",
                        principalColumn: "Id");
                });

            // ShapeWkt keeps the shape as text, so the database does not check it as geometry,
            // unlike the geometry columns elsewhere.
            migrationBuilder.CreateTable(
                name: "Decorations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DecorationType = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SymbolDef = table.Column<string>(type: "text", nullable: true),
                    ShapeWkt = table.Column<string>(type: "text", nullable: true),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Decorations", x => x.Id);
                    // Cascades, as do all the project-owned tables that follow: deleting a project
                    // also removes its drawings, layers, access requests, attributes, criteria and
                    // memberships.
                    table.ForeignKey(
                        name: "FK_Decorations_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RendererDef, CustomGraphics, Calcs and Encumberances start NOT NULL here;
            // AllowEmptyFaceShapesAndDrawingLists later makes them nullable.
            migrationBuilder.CreateTable(
                name: "Drawings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    RendererDef = table.Column<string>(type: "text", nullable: false),
                    CustomGraphics = table.Column<string>(type: "text", nullable: false),
                    Calcs = table.Column<string>(type: "text", nullable: false),
                    Encumberances = table.Column<string>(type: "text", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Drawings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Drawings_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DisplayOrder and Index are separate columns; only Index is filled by the database.
            // Union is a reserved word in SQL, so it works as a column name only because the
            // provider quotes every identifier.
            migrationBuilder.CreateTable(
                name: "MapLayers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    Union = table.Column<bool>(type: "boolean", nullable: false),
                    ShowLegend = table.Column<bool>(type: "boolean", nullable: false),
                    Styles = table.Column<string>(type: "text", nullable: true),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    LayerType = table.Column<int>(type: "integer", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapLayers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MapLayers_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProjectAccessRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserMemo = table.Column<string>(type: "text", nullable: true),
                    SubmittedTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    AdminMemo = table.Column<string>(type: "text", nullable: true),
                    AdministeredBy = table.Column<string>(type: "text", nullable: true),
                    AdministeredTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    InitialRole = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectAccessRequests", x => x.Id);
                    // An access request is removed when either its project or the requesting user
                    // is deleted.
                    table.ForeignKey(
                        name: "FK_ProjectAccessRequests_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectAccessRequests_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProjectAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectAttributes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProjectAttributes_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MaxNeq and SearchDistance are real, a 4-byte float keeping about 7 significant
            // digits: 16777217 is stored as 16777216.
            migrationBuilder.CreateTable(
                name: "ProjectCriteria",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: false),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: false),
                    MaxNeq = table.Column<float>(type: "real", nullable: false),
                    SearchDistance = table.Column<float>(type: "real", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectCriteria", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProjectCriteria_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProjectUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    LastProjectAccess = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectUsers", x => x.Id);
                    // Both keys cascade, so a membership goes with either its project or its user.
                    table.ForeignKey(
                        name: "FK_ProjectUsers_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectUsers_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LayoutHint and LayoutId are added by later migrations (AddMapFeatureLayoutHint and
            // AddHostedImageryPreferencesSsoAndLayouts), together with LayoutId's index and key.
            migrationBuilder.CreateTable(
                name: "MapFeatures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    GisKey = table.Column<string>(type: "text", nullable: true),
                    PesKey = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    SubmittalNotes = table.Column<string>(type: "text", nullable: true),
                    FacilityNarrative = table.Column<string>(type: "text", nullable: true),
                    LabelText = table.Column<string>(type: "text", nullable: true),
                    Shape = table.Column<Geometry>(type: "geometry", nullable: false),
                    FrontSide = table.Column<int>(type: "integer", nullable: true),
                    CustomStyle = table.Column<string>(type: "text", nullable: true),
                    AnalysisTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EditTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AnalysisEditTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    LayerId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapFeatures", x => x.Id);
                    // Deleting a layer deletes its features, and through them their attributes,
                    // categories, faces and sited explosives, whose attributes follow in turn.
                    table.ForeignKey(
                        name: "FK_MapFeatures_MapLayers_LayerId",
                        column: x => x.LayerId,
                        principalTable: "MapLayers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No cascade: a project's features go with it only through their layers, whose
                    // key to Projects does cascade.
                    table.ForeignKey(
                        name: "FK_MapFeatures_Projects_HostProjectId",
                        column: x => x.HostProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "FeatureAttributes",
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
                    table.PrimaryKey("PK_FeatureAttributes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FeatureAttributes_MapFeatures_HostFeatureId",
                        column: x => x.HostFeatureId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "FeatureCats",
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
                    table.PrimaryKey("PK_FeatureCats", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FeatureCats_MapFeatures_HostFeatureId",
                        column: x => x.HostFeatureId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The four shape columns start NOT NULL here; AllowEmptyFaceShapesAndDrawingLists
            // relaxes them. Exposure is required, while the angles, insets, offsets and flags are
            // optional.
            migrationBuilder.CreateTable(
                name: "FeatureFaces",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    FaceType = table.Column<int>(type: "integer", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: true),
                    Segment = table.Column<int>(type: "integer", nullable: true),
                    LeftAngle = table.Column<float>(type: "real", nullable: true),
                    RightAngle = table.Column<float>(type: "real", nullable: true),
                    LeftInset = table.Column<float>(type: "real", nullable: true),
                    RightInset = table.Column<float>(type: "real", nullable: true),
                    SegmentIndex = table.Column<int>(type: "integer", nullable: true),
                    XOffset = table.Column<float>(type: "real", nullable: true),
                    YOffset = table.Column<float>(type: "real", nullable: true),
                    FaceShape = table.Column<Geometry>(type: "geometry", nullable: false),
                    CrownShape = table.Column<Geometry>(type: "geometry", nullable: false),
                    PesSearchZoneShape = table.Column<Geometry>(type: "geometry", nullable: false),
                    EsSearchZoneShape = table.Column<Geometry>(type: "geometry", nullable: false),
                    Barricaded = table.Column<bool>(type: "boolean", nullable: true),
                    Included = table.Column<bool>(type: "boolean", nullable: true),
                    Exposure = table.Column<int>(type: "integer", nullable: false),
                    ParentFeatureId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeatureFaces", x => x.Id);
                    // Faces are removed together with their parent feature.
                    table.ForeignKey(
                        name: "FK_FeatureFaces_MapFeatures_ParentFeatureId",
                        column: x => x.ParentFeatureId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsUserOverridden and BuildBatchId, with the index on BuildBatchId, are added by
            // AddOperatingLines.
            migrationBuilder.CreateTable(
                name: "FeatureRelationships",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false),
                    EsId = table.Column<Guid>(type: "uuid", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeatureRelationships", x => x.Id);
                    // Neither feature key cascades, so a relationship row must be removed before
                    // its PES or ES feature can be deleted.
                    table.ForeignKey(
                        name: "FK_FeatureRelationships_MapFeatures_EsId",
                        column: x => x.EsId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_FeatureRelationships_MapFeatures_PesId",
                        column: x => x.PesId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id");
                });

            // Criteria is optional here, unlike on the attribute and category tables.
            migrationBuilder.CreateTable(
                name: "SitedExplosives",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false),
                    Criteria = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SitedExplosives", x => x.Id);
                    // Sited explosives go with their PES feature, and their attributes go with
                    // them.
                    table.ForeignKey(
                        name: "FK_SitedExplosives_MapFeatures_PesId",
                        column: x => x.PesId,
                        principalTable: "MapFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FeatureId is the integer AnalysisFeatures id and cascades from it. The two face keys
            // do not cascade, so a face cannot be deleted while a result here names it.
            migrationBuilder.CreateTable(
                name: "EncumberanceResults",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FeatureId = table.Column<int>(type: "integer", nullable: false),
                    PesFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    EsFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false),
                    MeasurementLine = table.Column<Geometry>(type: "geometry", nullable: false),
                    PesEsDistance = table.Column<float>(type: "real", nullable: false),
                    Selected = table.Column<bool>(type: "boolean", nullable: false),
                    AnalysisTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EncumberanceResults", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EncumberanceResults_AnalysisFeatures_FeatureId",
                        column: x => x.FeatureId,
                        principalTable: "AnalysisFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EncumberanceResults_FeatureFaces_EsFaceId",
                        column: x => x.EsFaceId,
                        principalTable: "FeatureFaces",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_EncumberanceResults_FeatureFaces_PesFaceId",
                        column: x => x.PesFaceId,
                        principalTable: "FeatureFaces",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "ExplosiveAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    HostExposiveId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Index = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExplosiveAttributes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ExplosiveAttributes_SitedExplosives_HostExposiveId",
                        column: x => x.HostExposiveId,
                        principalTable: "SitedExplosives",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL enforces the character limits: a Name over 30, a Value over 20 or a Units
            // over 10 characters makes the insert fail instead of being cut.
            migrationBuilder.CreateTable(
                name: "PlanningCalculationResults",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PlanningEs = table.Column<string>(type: "text", nullable: false),
                    PesFaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    AnalysisTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Selected = table.Column<bool>(type: "boolean", nullable: false),
                    FeatureId = table.Column<int>(type: "integer", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false),
                    SitedHzdId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Value = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Units = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    IsViolation = table.Column<bool>(type: "boolean", nullable: false),
                    ExposureType = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    PesAnalysisCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    EsAnalysisCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    GoverningCriteria = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CriteriaVersion = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Shape = table.Column<Geometry>(type: "geometry", nullable: false),
                    DimensionLine = table.Column<Geometry>(type: "geometry", nullable: false),
                    DimensionLinePosition = table.Column<int>(type: "integer", nullable: true),
                    DimensionText = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    DimensionTextPosition = table.Column<int>(type: "integer", nullable: true),
                    SitedExplosiveId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlanningCalculationResults", x => x.Id);
                    // Results go with their analysis feature, and so with its set and project.
                    table.ForeignKey(
                        name: "FK_PlanningCalculationResults_AnalysisFeatures_FeatureId",
                        column: x => x.FeatureId,
                        principalTable: "AnalysisFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No cascade: a face named as PesFaceId cannot be deleted while this row
                    // remains.
                    table.ForeignKey(
                        name: "FK_PlanningCalculationResults_FeatureFaces_PesFaceId",
                        column: x => x.PesFaceId,
                        principalTable: "FeatureFaces",
                        principalColumn: "Id");
                    // Two keys to SitedExplosives: SitedExplosiveId is optional and SitedHzdId
                    // required. Neither cascades, so a sited explosive cannot be deleted while a
                    // result names it.
                    table.ForeignKey(
                        name: "FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId",
                        column: x => x.SitedExplosiveId,
                        principalTable: "SitedExplosives",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PlanningCalculationResults_SitedExplosives_SitedHzdId",
                        column: x => x.SitedHzdId,
                        principalTable: "SitedExplosives",
                        principalColumn: "Id");
                });

            // Carries the same result columns and limits as PlanningCalculationResults, which is
            // why AnalysisResultOptionalColumns alters both tables alike.
            migrationBuilder.CreateTable(
                name: "PesEsCalculationResults",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EncumberanceiD = table.Column<int>(type: "integer", nullable: false),
                    AnalysisTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Selected = table.Column<bool>(type: "boolean", nullable: false),
                    FeatureId = table.Column<int>(type: "integer", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    PesId = table.Column<Guid>(type: "uuid", nullable: false),
                    SitedHzdId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Value = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Units = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    IsViolation = table.Column<bool>(type: "boolean", nullable: false),
                    ExposureType = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    PesAnalysisCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    EsAnalysisCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    GoverningCriteria = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CriteriaVersion = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Shape = table.Column<Geometry>(type: "geometry", nullable: false),
                    DimensionLine = table.Column<Geometry>(type: "geometry", nullable: false),
                    DimensionLinePosition = table.Column<int>(type: "integer", nullable: true),
                    DimensionText = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    DimensionTextPosition = table.Column<int>(type: "integer", nullable: true),
                    AnalysisFeatureId = table.Column<int>(type: "integer", nullable: true),
                    SitedExplosiveId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PesEsCalculationResults", x => x.Id);
                    // Two keys to AnalysisFeatures: AnalysisFeatureId is optional and does not
                    // cascade, while FeatureId below is required and does.
                    table.ForeignKey(
                        name: "FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId",
                        column: x => x.AnalysisFeatureId,
                        principalTable: "AnalysisFeatures",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PesEsCalculationResults_AnalysisFeatures_FeatureId",
                        column: x => x.FeatureId,
                        principalTable: "AnalysisFeatures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No cascade: an encumbrance result cannot be deleted while a calculation row
                    // still names it.
                    table.ForeignKey(
                        name: "FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD",
                        column: x => x.EncumberanceiD,
                        principalTable: "EncumberanceResults",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId",
                        column: x => x.SitedExplosiveId,
                        principalTable: "SitedExplosives",
                        principalColumn: "Id");
                    // As in PlanningCalculationResults, SitedHzdId is required and
                    // SitedExplosiveId optional; neither cascades.
                    table.ForeignKey(
                        name: "FK_PesEsCalculationResults_SitedExplosives_SitedHzdId",
                        column: x => x.SitedHzdId,
                        principalTable: "SitedExplosives",
                        principalColumn: "Id");
                });

            // Indexes come after every table exists. PostgreSQL does not index foreign key columns by
            // itself, so each key column the model indexes gets its index here.

            migrationBuilder.CreateIndex(
                name: "IX_AnalysisCriteria_AnalysisSetId",
                table: "AnalysisCriteria",
                column: "AnalysisSetId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalysisErrors_FeatureId",
                table: "AnalysisErrors",
                column: "FeatureId");

            // PesId and ProjectId are indexed for lookups only; no key uses either column.
            migrationBuilder.CreateIndex(
                name: "IX_AnalysisErrors_PesId",
                table: "AnalysisErrors",
                column: "PesId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalysisErrors_ProjectId",
                table: "AnalysisErrors",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalysisFeatures_AnalysisSetId",
                table: "AnalysisFeatures",
                column: "AnalysisSetId");

            // Without this index every map feature delete would scan AnalysisFeatures to check the
            // key added at the end.
            migrationBuilder.CreateIndex(
                name: "IX_AnalysisFeatures_FeatureId",
                table: "AnalysisFeatures",
                column: "FeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalysisSets_HostProjectId",
                table: "AnalysisSets",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_BackgroundFiles_HostLayerId",
                table: "BackgroundFiles",
                column: "HostLayerId");

            // Lets a project delete find its commands for the cascade without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_CommandHistory_HostProjectId",
                table: "CommandHistory",
                column: "HostProjectId");

            // Needed for the self-key: deleting a command checks whether any row still names it as
            // previous.
            migrationBuilder.CreateIndex(
                name: "IX_CommandHistory_PreviousCommandId",
                table: "CommandHistory",
                column: "PreviousCommandId");

            migrationBuilder.CreateIndex(
                name: "IX_Decorations_HostProjectId",
                table: "Decorations",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Drawings_HostProjectId",
                table: "Drawings",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_EncumberanceResults_EsFaceId",
                table: "EncumberanceResults",
                column: "EsFaceId");

            migrationBuilder.CreateIndex(
                name: "IX_EncumberanceResults_FeatureId",
                table: "EncumberanceResults",
                column: "FeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_EncumberanceResults_PesFaceId",
                table: "EncumberanceResults",
                column: "PesFaceId");

            migrationBuilder.CreateIndex(
                name: "IX_EncumberanceResults_PesId",
                table: "EncumberanceResults",
                column: "PesId");

            migrationBuilder.CreateIndex(
                name: "IX_EncumberanceResults_ProjectId",
                table: "EncumberanceResults",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ExplosiveAttributes_HostExposiveId",
                table: "ExplosiveAttributes",
                column: "HostExposiveId");

            migrationBuilder.CreateIndex(
                name: "IX_FeatureAttributes_HostFeatureId",
                table: "FeatureAttributes",
                column: "HostFeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_FeatureCats_HostFeatureId",
                table: "FeatureCats",
                column: "HostFeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_FeatureFaces_ParentFeatureId",
                table: "FeatureFaces",
                column: "ParentFeatureId");

            // The filtered unique index below covers only rows with Name 'N', so EsId and PesId
            // each keep a plain index for all rows.
            migrationBuilder.CreateIndex(
                name: "IX_FeatureRelationships_EsId",
                table: "FeatureRelationships",
                column: "EsId");

            // At most one row with Name 'N' per PES and ES pair; rows with other names may repeat
            // a pair. "Name" is quoted because PostgreSQL folds unquoted identifiers to lower case
            // and the column was created mixed-case.
            migrationBuilder.CreateIndex(
                name: "IX_FeatureRelationships_Note",
                table: "FeatureRelationships",
                columns: new[] { "PesId", "EsId" },
                unique: true,
                filter: "\"Name\" = 'N'");

            migrationBuilder.CreateIndex(
                name: "IX_FeatureRelationships_PesId",
                table: "FeatureRelationships",
                column: "PesId");

            migrationBuilder.CreateIndex(
                name: "IX_Logins_UserAccountId",
                table: "Logins",
                column: "UserAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_MapFeatures_HostProjectId",
                table: "MapFeatures",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_MapFeatures_LayerId",
                table: "MapFeatures",
                column: "LayerId");

            migrationBuilder.CreateIndex(
                name: "IX_MapLayers_HostProjectId",
                table: "MapLayers",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_AnalysisFeatureId",
                table: "PesEsCalculationResults",
                column: "AnalysisFeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_EncumberanceiD",
                table: "PesEsCalculationResults",
                column: "EncumberanceiD");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_FeatureId",
                table: "PesEsCalculationResults",
                column: "FeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_PesId",
                table: "PesEsCalculationResults",
                column: "PesId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_ProjectId",
                table: "PesEsCalculationResults",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_SitedExplosiveId",
                table: "PesEsCalculationResults",
                column: "SitedExplosiveId");

            migrationBuilder.CreateIndex(
                name: "IX_PesEsCalculationResults_SitedHzdId",
                table: "PesEsCalculationResults",
                column: "SitedHzdId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_FeatureId",
                table: "PlanningCalculationResults",
                column: "FeatureId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_PesFaceId",
                table: "PlanningCalculationResults",
                column: "PesFaceId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_PesId",
                table: "PlanningCalculationResults",
                column: "PesId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_ProjectId",
                table: "PlanningCalculationResults",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_SitedExplosiveId",
                table: "PlanningCalculationResults",
                column: "SitedExplosiveId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanningCalculationResults_SitedHzdId",
                table: "PlanningCalculationResults",
                column: "SitedHzdId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectAccessRequests_ProjectId",
                table: "ProjectAccessRequests",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectAccessRequests_UserId",
                table: "ProjectAccessRequests",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectAttributes_HostProjectId",
                table: "ProjectAttributes",
                column: "HostProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectCriteria_HostProjectId",
                table: "ProjectCriteria",
                column: "HostProjectId");

            // Lets a base map delete check the key from Projects without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_BasemapId",
                table: "Projects",
                column: "BasemapId");

            migrationBuilder.CreateIndex(
                name: "IX_Projects_LastCommandId",
                table: "Projects",
                column: "LastCommandId");

            // PostgreSQL treats nulls as distinct in a unique index, so any number of projects may
            // have no share token, while a set token belongs to one project only.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_ShareToken",
                table: "Projects",
                column: "ShareToken",
                unique: true);

            // The unique index below leads with UserId, so lookups by ProjectId need this index of
            // their own.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectUsers_ProjectId",
                table: "ProjectUsers",
                column: "ProjectId");

            // One membership per user and project; a second insert for the same pair is rejected.
            // Being led by UserId, it also serves lookups by user.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectUsers_UserId_ProjectId",
                table: "ProjectUsers",
                columns: new[] { "UserId", "ProjectId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SitedExplosives_PesId",
                table: "SitedExplosives",
                column: "PesId");

            // Backs the cascade from Customers, so a customer delete finds its users without a
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_Users_CustomerId",
                table: "Users",
                column: "CustomerId");

            // These keys point at tables created later in this method (or, for CommandHistory, at
            // Projects, which references CommandHistory in turn), so they are added last.

            migrationBuilder.AddForeignKey(
                name: "FK_AnalysisCriteria_AnalysisSets_AnalysisSetId",
                table: "AnalysisCriteria",
                column: "AnalysisSetId",
                principalTable: "AnalysisSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Analysis errors go with their analysis feature.
            migrationBuilder.AddForeignKey(
                name: "FK_AnalysisErrors_AnalysisFeatures_FeatureId",
                table: "AnalysisErrors",
                column: "FeatureId",
                principalTable: "AnalysisFeatures",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting an analysis set cascades to its analysis features, and from them to their
            // errors and to all three result tables.
            migrationBuilder.AddForeignKey(
                name: "FK_AnalysisFeatures_AnalysisSets_AnalysisSetId",
                table: "AnalysisFeatures",
                column: "AnalysisSetId",
                principalTable: "AnalysisSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No cascade: a map feature cannot be deleted while analysis features still name it.
            migrationBuilder.AddForeignKey(
                name: "FK_AnalysisFeatures_MapFeatures_FeatureId",
                table: "AnalysisFeatures",
                column: "FeatureId",
                principalTable: "MapFeatures",
                principalColumn: "Id");

            // Project deletes reach every analysis row through this cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_AnalysisSets_Projects_HostProjectId",
                table: "AnalysisSets",
                column: "HostProjectId",
                principalTable: "Projects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Background files go with their layer.
            migrationBuilder.AddForeignKey(
                name: "FK_BackgroundFiles_MapLayers_HostLayerId",
                table: "BackgroundFiles",
                column: "HostLayerId",
                principalTable: "MapLayers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The last key, closing the cycle between CommandHistory and Projects. It cascades, so
            // a project takes its commands with it.
            migrationBuilder.AddForeignKey(
                name: "FK_CommandHistory_Projects_HostProjectId",
                table: "CommandHistory",
                column: "HostProjectId",
                principalTable: "Projects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
