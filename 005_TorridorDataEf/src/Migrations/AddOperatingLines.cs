/*
 * Migrates a PostgreSQL schema through Entity Framework Core with the Npgsql provider. Up first
 * adds columns to existing tables, then creates seven tables in key order, then their indexes.
 * Down undoes this in reverse: it drops the tables that hold keys before the tables they point to,
 * then the one index and the four columns left on tables that stay. Each new table has a uuid
 * primary key, a nullable ParentId and an integer Index column.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Torridor.DataEf.Migrations;

public partial class AddOperatingLines : Migration {
	/// <summary>
	/// Adds the operating-line tables (lines, cells, feature assignments), the relationship build
	/// runs with their conflict entries and snapshots, and TodoItems, plus the new columns on
	/// AnalysisSets, FeatureRelationships and Projects. Down removes all of it again.
	/// </summary>
	protected override void Up(MigrationBuilder migrationBuilder) {
		// Columns on tables from InitialCreate. The two non-nullable flags are added with a false
		// default so rows that already exist get a value; the nullable ids stay null until a build
		// run sets them.
		migrationBuilder.AddColumn<bool>(
			name: "SpatialOnly",
			table: "AnalysisSets",
			type: "boolean",
			nullable: false,
			defaultValue: false);

		// A plain nullable uuid with no foreign key in this migration; the index created further
		// down is its only constraint-like support.
		migrationBuilder.AddColumn<Guid>(
			name: "BuildBatchId",
			table: "FeatureRelationships",
			type: "uuid",
			nullable: true);

		// The false default matters here because FeatureRelationships rows from InitialCreate
		// would otherwise break the NOT NULL rule when the column is added.
		migrationBuilder.AddColumn<bool>(
			name: "IsUserOverridden",
			table: "FeatureRelationships",
			type: "boolean",
			nullable: false,
			defaultValue: false);

		// No key or index is declared for this column in this migration, so PostgreSQL does not
		// check its value against RelationshipBuildRuns.
		migrationBuilder.AddColumn<Guid>(
			name: "ActiveBuildRunId",
			table: "Projects",
			type: "uuid",
			nullable: true);

		// The false default above only fills the rows already there. The model maps no column
		// default (the application always writes both flags), so the defaults are removed again and
		// the columns end up as the model describes them.
		migrationBuilder.AlterColumn<bool>(
			name: "SpatialOnly",
			table: "AnalysisSets",
			type: "boolean",
			nullable: false,
			oldClrType: typeof(bool),
			oldType: "boolean",
			oldDefaultValue: false);

		// Once the default is gone, an insert that leaves this column out fails the NOT NULL rule
		// instead of getting false.
		migrationBuilder.AlterColumn<bool>(
			name: "IsUserOverridden",
			table: "FeatureRelationships",
			type: "boolean",
			nullable: false,
			oldClrType: typeof(bool),
			oldType: "boolean",
			oldDefaultValue: false);

		// Tables are created principals first: OperatingLines and RelationshipBuildRuns before
		// the tables whose keys refer to them.
		migrationBuilder.CreateTable(
			name: "OperatingLines",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
				Name = table.Column<string>(type: "text", nullable: false),
				Priority = table.Column<int>(type: "integer", nullable: false),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				// IdentityByDefaultColumn on Index makes PostgreSQL generate a value when an
				// insert leaves the column out, while still accepting an explicit one. The same
				// annotation is used on every table below.
				table.PrimaryKey("PK_OperatingLines", x => x.Id);
				// Deleting a project cascades to its operating lines, and from there to their
				// FeatureOperatingLines rows and to cells that use them as From line.
				table.ForeignKey(
					name: "FK_OperatingLines_Projects_ProjectId",
					column: x => x.ProjectId,
					principalTable: "Projects",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// Only StartedAt, Status and the two pair counters are required; CompletedAt and
		// ErrorMessage stay null until a run sets them.
		migrationBuilder.CreateTable(
			name: "RelationshipBuildRuns",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
				StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
				CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
				Status = table.Column<int>(type: "integer", nullable: false),
				ErrorMessage = table.Column<string>(type: "text", nullable: true),
				PairsTotal = table.Column<int>(type: "integer", nullable: false),
				PairsProcessed = table.Column<int>(type: "integer", nullable: false),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_RelationshipBuildRuns", x => x.Id);
				// Deleting a project removes its runs, which in turn removes their conflict
				// entries and snapshots through the cascades declared below.
				table.ForeignKey(
					name: "FK_RelationshipBuildRuns_Projects_ProjectId",
					column: x => x.ProjectId,
					principalTable: "Projects",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// TodoItems is not an operating-line table, but it is created here because
		// RestoreMissingForeignKeys, which runs later, adds its key to Projects and needs the
		// table to exist, also on databases the launcher's DataMigrator copied from LocalDB
		// (those start from InitialCreate and have no TodoItems table).
		migrationBuilder.CreateTable(
			name: "TodoItems",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
				FeatureId = table.Column<Guid>(type: "uuid", nullable: true),
				FeatureName = table.Column<string>(type: "text", nullable: true),
				Note = table.Column<string>(type: "text", nullable: false),
				CorrectiveAction = table.Column<string>(type: "text", nullable: true),
				Status = table.Column<string>(type: "text", nullable: false),
				Completed = table.Column<bool>(type: "boolean", nullable: false),
				CreatedTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
				CompletedTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_TodoItems", x => x.Id);
				// Only HostProjectId is a foreign key. FeatureId has no key, so deleting a feature
				// leaves the item and its stored FeatureName text unchanged.
				table.ForeignKey(
					name: "FK_TodoItems_Projects_HostProjectId",
					column: x => x.HostProjectId,
					principalTable: "Projects",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// Each row links two operating lines under an optional Criteria text and carries an
		// optional Value.
		migrationBuilder.CreateTable(
			name: "OperatingLineCells",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				FromOperatingLineId = table.Column<Guid>(type: "uuid", nullable: false),
				ToOperatingLineId = table.Column<Guid>(type: "uuid", nullable: false),
				Criteria = table.Column<string>(type: "text", nullable: true),
				Value = table.Column<string>(type: "text", nullable: true),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_OperatingLineCells", x => x.Id);
				// The check constraint forces each pair into one order. For lines A and B where
				// A's uuid sorts lower, only From=A, To=B is accepted. Equal ids pass, so a line
				// may be paired with itself. Together with the unique index below, this keeps one
				// row per unordered pair and criteria.
				table.CheckConstraint("ck_operating_line_cell_ordered", "\"FromOperatingLineId\" <= \"ToOperatingLineId\"");
				// Deleting the From line cascades to the cell.
				table.ForeignKey(
					name: "FK_OperatingLineCells_OperatingLines_FromOperatingLineId",
					column: x => x.FromOperatingLineId,
					principalTable: "OperatingLines",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
				// No onDelete is given, so the key uses NO ACTION. Deleting a line fails while a
				// cell still names it as To line, unless that cell is removed in the same
				// statement, for example through the cascade on its From line.
				table.ForeignKey(
					name: "FK_OperatingLineCells_OperatingLines_ToOperatingLineId",
					column: x => x.ToOperatingLineId,
					principalTable: "OperatingLines",
					principalColumn: "Id");
			});

		// Only BuildRunId is a foreign key. PesId, EsId, the resolved line ids and the uuid arrays
		// are not checked against any table. Both arrays are NOT NULL, so an entry with no lines
		// needs an empty array, not null.
		migrationBuilder.CreateTable(
			name: "ConflictReportEntries",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				BuildRunId = table.Column<Guid>(type: "uuid", nullable: false),
				PesId = table.Column<Guid>(type: "uuid", nullable: false),
				EsId = table.Column<Guid>(type: "uuid", nullable: false),
				Criteria = table.Column<string>(type: "text", nullable: true),
				PesLineIds = table.Column<Guid[]>(type: "uuid[]", nullable: false),
				EsLineIds = table.Column<Guid[]>(type: "uuid[]", nullable: false),
				ResolvedFromLineId = table.Column<Guid>(type: "uuid", nullable: false),
				ResolvedToLineId = table.Column<Guid>(type: "uuid", nullable: false),
				ResolvedValue = table.Column<string>(type: "text", nullable: true),
				Kind = table.Column<int>(type: "integer", nullable: false),
				IsReviewed = table.Column<bool>(type: "boolean", nullable: false),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_ConflictReportEntries", x => x.Id);
				// Conflict entries exist only with their run; deleting the run deletes them.
				table.ForeignKey(
					name: "FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId",
					column: x => x.BuildRunId,
					principalTable: "RelationshipBuildRuns",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// Snapshots of the relationships a build run changed; they go with their run.
		migrationBuilder.CreateTable(
			name: "RelationshipBuildSnapshots",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				BuildRunId = table.Column<Guid>(type: "uuid", nullable: false),
				RelationshipId = table.Column<Guid>(type: "uuid", nullable: false),
				PesId = table.Column<Guid>(type: "uuid", nullable: false),
				EsId = table.Column<Guid>(type: "uuid", nullable: false),
				Criteria = table.Column<string>(type: "text", nullable: false),
				Name = table.Column<string>(type: "text", nullable: false),
				WasCreated = table.Column<bool>(type: "boolean", nullable: false),
				PriorValue = table.Column<string>(type: "text", nullable: true),
				PriorIsUserOverridden = table.Column<bool>(type: "boolean", nullable: false),
				PriorBuildBatchId = table.Column<Guid>(type: "uuid", nullable: true),
				NewValue = table.Column<string>(type: "text", nullable: true),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_RelationshipBuildSnapshots", x => x.Id);
				// RelationshipId has no foreign key, so a snapshot outlives the relationship it
				// records. The Prior columns share the types of the FeatureRelationships columns
				// added above: bool for PriorIsUserOverridden and nullable uuid for
				// PriorBuildBatchId.
				table.ForeignKey(
					name: "FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId",
					column: x => x.BuildRunId,
					principalTable: "RelationshipBuildRuns",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// Assigns MapFeatures rows to operating lines. ProjectId is stored with no foreign key and
		// is only indexed.
		migrationBuilder.CreateTable(
			name: "FeatureOperatingLines",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uuid", nullable: false),
				FeatureId = table.Column<Guid>(type: "uuid", nullable: false),
				OperatingLineId = table.Column<Guid>(type: "uuid", nullable: false),
				ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
				ParentId = table.Column<Guid>(type: "uuid", nullable: true),
				Index = table.Column<int>(type: "integer", nullable: false)
					.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_FeatureOperatingLines", x => x.Id);
				// A feature's assignments are removed when the feature is deleted, and also when
				// the line is deleted through the next key.
				table.ForeignKey(
					name: "FK_FeatureOperatingLines_MapFeatures_FeatureId",
					column: x => x.FeatureId,
					principalTable: "MapFeatures",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
				table.ForeignKey(
					name: "FK_FeatureOperatingLines_OperatingLines_OperatingLineId",
					column: x => x.OperatingLineId,
					principalTable: "OperatingLines",
					principalColumn: "Id",
					onDelete: ReferentialAction.Cascade);
			});

		// PostgreSQL does not index columns on its own, so this and the later single-column
		// indexes serve lookups and joins on those columns.
		migrationBuilder.CreateIndex(
			name: "IX_FeatureRelationships_BuildBatchId",
			table: "FeatureRelationships",
			column: "BuildBatchId");

		migrationBuilder.CreateIndex(
			name: "IX_ConflictReportEntries_BuildRunId",
			table: "ConflictReportEntries",
			column: "BuildRunId");

		// A feature can be assigned to a given line at most once. FeatureId leads this index, so
		// it also serves lookups by feature alone, and only OperatingLineId gets a separate index.
		migrationBuilder.CreateIndex(
			name: "IX_FeatureOperatingLines_FeatureId_OperatingLineId",
			table: "FeatureOperatingLines",
			columns: new[] { "FeatureId", "OperatingLineId" },
			unique: true);

		migrationBuilder.CreateIndex(
			name: "IX_FeatureOperatingLines_OperatingLineId",
			table: "FeatureOperatingLines",
			column: "OperatingLineId");

		migrationBuilder.CreateIndex(
			name: "IX_FeatureOperatingLines_ProjectId",
			table: "FeatureOperatingLines",
			column: "ProjectId");

		// The name ends in ~ because it was cut to fit PostgreSQL's 63-byte identifier limit.
		// Criteria is nullable, and PostgreSQL treats nulls as distinct in a unique index, so two
		// rows for the same pair with null Criteria do not conflict.
		migrationBuilder.CreateIndex(
			name: "IX_OperatingLineCells_FromOperatingLineId_ToOperatingLineId_Cr~",
			table: "OperatingLineCells",
			columns: new[] { "FromOperatingLineId", "ToOperatingLineId", "Criteria" },
			unique: true);

		// The composite index above begins with FromOperatingLineId, so only the To column needs
		// its own index, for example for the NO ACTION check when a line is deleted.
		migrationBuilder.CreateIndex(
			name: "IX_OperatingLineCells_ToOperatingLineId",
			table: "OperatingLineCells",
			column: "ToOperatingLineId");

		// Line names are unique within a project; the same name may be used in different projects.
		// ProjectId leads this index, so project lookups need no separate index.
		migrationBuilder.CreateIndex(
			name: "IX_OperatingLines_ProjectId_Name",
			table: "OperatingLines",
			columns: new[] { "ProjectId", "Name" },
			unique: true);

		// Speeds up finding a project's runs, including the cascade when a project is deleted.
		migrationBuilder.CreateIndex(
			name: "IX_RelationshipBuildRuns_ProjectId",
			table: "RelationshipBuildRuns",
			column: "ProjectId");

		migrationBuilder.CreateIndex(
			name: "IX_RelationshipBuildSnapshots_BuildRunId",
			table: "RelationshipBuildSnapshots",
			column: "BuildRunId");

		// Lets the snapshots of one relationship be found across runs.
		migrationBuilder.CreateIndex(
			name: "IX_RelationshipBuildSnapshots_RelationshipId",
			table: "RelationshipBuildSnapshots",
			column: "RelationshipId");

		migrationBuilder.CreateIndex(
			name: "IX_TodoItems_HostProjectId",
			table: "TodoItems",
			column: "HostProjectId");
	}

	/// <summary>
	/// Conflict entries and snapshots are dropped before RelationshipBuildRuns, and cells and
	/// FeatureOperatingLines before OperatingLines. Reversing that order would fail on the foreign
	/// keys still pointing at the principal tables. Dropping a table also drops its indexes and
	/// keys.
	/// </summary>
	protected override void Down(MigrationBuilder migrationBuilder) {
		migrationBuilder.DropTable(name: "ConflictReportEntries");
		migrationBuilder.DropTable(name: "FeatureOperatingLines");
		migrationBuilder.DropTable(name: "OperatingLineCells");
		migrationBuilder.DropTable(name: "RelationshipBuildSnapshots");
		migrationBuilder.DropTable(name: "TodoItems");
		migrationBuilder.DropTable(name: "RelationshipBuildRuns");
		migrationBuilder.DropTable(name: "OperatingLines");
		// This index belongs to a table that is kept, so it is dropped by name before its column.
		migrationBuilder.DropIndex(name: "IX_FeatureRelationships_BuildBatchId", table: "FeatureRelationships");
		migrationBuilder.DropColumn(name: "ActiveBuildRunId", table: "Projects");
		migrationBuilder.DropColumn(name: "BuildBatchId", table: "FeatureRelationships");
		migrationBuilder.DropColumn(name: "IsUserOverridden", table: "FeatureRelationships");
		// Dropping the columns discards their data; running Up again starts both flags at false
		// and both ids at null.
		migrationBuilder.DropColumn(name: "SpatialOnly", table: "AnalysisSets");
	}
}
