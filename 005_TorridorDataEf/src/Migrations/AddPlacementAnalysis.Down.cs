/*
 * Reverses the placement analysis migration by dropping ten tables in sequence through the
 * migration builder, leaving PlacementFeatures and PlacementAnalysisSets until all the others are
 * gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    /// <inheritdoc />
    public partial class AddPlacementAnalysis : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run in the listed order, and PostgreSQL refuses to drop a table that a
            // foreign key still references, so any table another one points at must come after it.
            migrationBuilder.DropTable(
                name: "PlacementCalculationResults");

            migrationBuilder.DropTable(
                name: "PlacementExplosiveAttributes");

            migrationBuilder.DropTable(
                name: "PlacementFeatureAttributes");

            migrationBuilder.DropTable(
                name: "PlacementFeatureCats");

            migrationBuilder.DropTable(
                name: "PlacementFeatureOperatingLines");

            migrationBuilder.DropTable(
                name: "PlacementFeatureRelationships");

            migrationBuilder.DropTable(
                name: "PlacementFeatureFaces");

            migrationBuilder.DropTable(
                name: "PlacementSitedExplosives");

            // PlacementFeatures follows the feature attribute, relationship, face and operating
            // line tables, so any references those tables hold are already gone.
            migrationBuilder.DropTable(
                name: "PlacementFeatures");

            // PlacementAnalysisSets is dropped last of all.
            migrationBuilder.DropTable(
                name: "PlacementAnalysisSets");
        }
    }
}
