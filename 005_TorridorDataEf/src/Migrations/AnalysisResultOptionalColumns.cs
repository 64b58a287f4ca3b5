/*
 * Drops the NOT NULL rule from two AnalysisErrors columns and from three columns in each of two
 * result tables. Each type and length is restated as it was, so nothing else changes. Up alters in
 * place and keeps existing rows; Down puts NOT NULL back on the same columns in the same order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// Makes optional the analysis columns the analyzer leaves empty: an error's criteria (a failed
/// run's row has none) and its affected ES ids, and a result's arc shape, dimension line and text.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260915120700_AnalysisResultOptionalColumns")]
public class AnalysisResultOptionalColumns : Migration
{
    /// <summary>
    /// Both tables carry Shape, DimensionLine and DimensionText with identical types, so one loop
    /// serves them. PlacementCalculationResults is not listed because
    /// RebuildPlacementAnalysisTables already creates those columns nullable.
    /// </summary>
    private static readonly string[] ResultTables = ["PesEsCalculationResults", "PlanningCalculationResults"];

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<string>(name: "Criteria", table: "AnalysisErrors", type: "text", nullable: true,
            oldClrType: typeof(string), oldType: "text");
        // AffectedEsIds is a PostgreSQL uuid array; after this a row may hold null, which differs
        // from an empty array.
        migrationBuilder.AlterColumn<Guid[]>(name: "AffectedEsIds", table: "AnalysisErrors", type: "uuid[]", nullable: true,
            oldClrType: typeof(Guid[]), oldType: "uuid[]");
        foreach (var table in ResultTables)
        {
            migrationBuilder.AlterColumn<Geometry>(name: "Shape", table: table, type: "geometry", nullable: true,
                oldClrType: typeof(Geometry), oldType: "geometry");
            migrationBuilder.AlterColumn<Geometry>(name: "DimensionLine", table: table, type: "geometry", nullable: true,
                oldClrType: typeof(Geometry), oldType: "geometry");
            // maxLength and oldMaxLength are both 120, so the column stays varchar(120) and only
            // the null rule changes.
            migrationBuilder.AlterColumn<string>(name: "DimensionText", table: table, type: "character varying(120)", maxLength: 120, nullable: true,
                oldClrType: typeof(string), oldType: "character varying(120)", oldMaxLength: 120);
        }
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rows written with empty values block the way back until they are filled or deleted.
        migrationBuilder.AlterColumn<string>(name: "Criteria", table: "AnalysisErrors", type: "text", nullable: false,
            oldClrType: typeof(string), oldType: "text", oldNullable: true);
        // Fails, like Criteria above, while any error row holds a null array.
        migrationBuilder.AlterColumn<Guid[]>(name: "AffectedEsIds", table: "AnalysisErrors", type: "uuid[]", nullable: false,
            oldClrType: typeof(Guid[]), oldType: "uuid[]", oldNullable: true);
        foreach (var table in ResultTables)
        {
            // Each of the three columns fails in the same way while a result row in either table
            // holds null there.
            migrationBuilder.AlterColumn<Geometry>(name: "Shape", table: table, type: "geometry", nullable: false,
                oldClrType: typeof(Geometry), oldType: "geometry", oldNullable: true);
            migrationBuilder.AlterColumn<Geometry>(name: "DimensionLine", table: table, type: "geometry", nullable: false,
                oldClrType: typeof(Geometry), oldType: "geometry", oldNullable: true);
            migrationBuilder.AlterColumn<string>(name: "DimensionText", table: table, type: "character varying(120)", maxLength: 120, nullable: false,
                oldClrType: typeof(string), oldType: "character varying(120)", oldMaxLength: 120, oldNullable: true);
        }
    }
}
