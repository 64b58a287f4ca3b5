using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Torridor.DataEf.Migrations;

public partial class AddOperatingLines : Migration {
	/// <summary>
	/// Undoes AddOperatingLines. OperatingLines is dropped after the tables that may reference it,
	/// so no remaining foreign key blocks the drop.
	/// </summary>
	protected override void Down(MigrationBuilder migrationBuilder) {
		migrationBuilder.DropTable(name: "ConflictReportEntries");
		migrationBuilder.DropTable(name: "FeatureOperatingLines");
		migrationBuilder.DropTable(name: "OperatingLineCells");
		migrationBuilder.DropTable(name: "RelationshipBuildRuns");
		migrationBuilder.DropTable(name: "OperatingLines");
		// The index on BuildBatchId goes before that column does.
		migrationBuilder.DropIndex(name: "IX_FeatureRelationships_BuildBatchId", table: "FeatureRelationships");
		migrationBuilder.DropColumn(name: "ActiveBuildRunId", table: "Projects");
		migrationBuilder.DropColumn(name: "BuildBatchId", table: "FeatureRelationships");
		migrationBuilder.DropColumn(name: "IsUserOverridden", table: "FeatureRelationships");
		migrationBuilder.DropColumn(name: "SpatialOnly", table: "AnalysisSets");
	}
}
