/*
 * Reverses the initial schema migration by first removing the foreign key from CommandHistory to
 * Projects and then dropping each table in a fixed order, ending with CommandHistory.
 */
#nullable disable

namespace Torridor.DataEf.Migrations {
    /// <inheritdoc />
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) {
            // Removing this key first lets Projects be dropped while CommandHistory still exists;
            // otherwise that drop would fail because CommandHistory would still reference
            // Projects.
            migrationBuilder.DropForeignKey(name: "FK_CommandHistory_Projects_HostProjectId", table: "CommandHistory");

            // The drop order matters: a table that another table's foreign key still points at
            // cannot be dropped, so moving these calls around can make the rollback fail partway
            // through.
            migrationBuilder.DropTable(name: "AnalysisCriteria");

            migrationBuilder.DropTable(name: "AnalysisErrors");

            migrationBuilder.DropTable(name: "BackgroundFiles");

            migrationBuilder.DropTable(name: "Decorations");

            migrationBuilder.DropTable(name: "Drawings");

            migrationBuilder.DropTable(name: "ExplosiveAttributes");

            migrationBuilder.DropTable(name: "FeatureAttributes");

            migrationBuilder.DropTable(name: "FeatureCats");

            migrationBuilder.DropTable(name: "FeatureRelationships");

            migrationBuilder.DropTable(name: "Logins");

            migrationBuilder.DropTable(name: "PesEsCalculationResults");

            migrationBuilder.DropTable(name: "PlanningCalculationResults");

            migrationBuilder.DropTable(name: "ProjectAccessRequests");

            migrationBuilder.DropTable(name: "ProjectAttributes");

            migrationBuilder.DropTable(name: "ProjectCriteria");

            migrationBuilder.DropTable(name: "ProjectUsers");

            migrationBuilder.DropTable(name: "UserRequests");

            migrationBuilder.DropTable(name: "EncumberanceResults");

            migrationBuilder.DropTable(name: "SitedExplosives");

            migrationBuilder.DropTable(name: "Users");

            migrationBuilder.DropTable(name: "AnalysisFeatures");

            migrationBuilder.DropTable(name: "FeatureFaces");

            migrationBuilder.DropTable(name: "Customers");

            migrationBuilder.DropTable(name: "AnalysisSets");

            migrationBuilder.DropTable(name: "MapFeatures");

            migrationBuilder.DropTable(name: "MapLayers");

            // Projects can go before CommandHistory only because the foreign key between them was
            // removed at the start.
            migrationBuilder.DropTable(name: "Projects");

            migrationBuilder.DropTable(name: "BaseMaps");

            // CommandHistory goes last, once every other table here has been dropped.
            migrationBuilder.DropTable(name: "CommandHistory");
        }
    }
}
