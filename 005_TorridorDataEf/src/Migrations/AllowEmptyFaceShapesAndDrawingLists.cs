using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// A facility face may lack any of its shapes (a face without a crown, a segment not yet
/// analysed), and a drawing's renderer and lists may be absent; the face sync and the drawing map
/// store those as null, but the columns were created NOT NULL.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260916090000_AllowEmptyFaceShapesAndDrawingLists")]
public class AllowEmptyFaceShapesAndDrawingLists : Migration
{
    private static readonly string[] FaceShapes = ["FaceShape", "CrownShape", "PesSearchZoneShape", "EsSearchZoneShape"];
    private static readonly string[] DrawingTexts = ["RendererDef", "CustomGraphics", "Calcs", "Encumberances"];

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var column in FaceShapes)
            migrationBuilder.AlterColumn<Geometry>(name: column, table: "FeatureFaces", type: "geometry",
                nullable: true, oldClrType: typeof(Geometry), oldType: "geometry");
        foreach (var column in DrawingTexts)
            migrationBuilder.AlterColumn<string>(name: column, table: "Drawings", type: "text",
                nullable: true, oldClrType: typeof(string), oldType: "text");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        foreach (var column in FaceShapes)
            migrationBuilder.AlterColumn<Geometry>(name: column, table: "FeatureFaces", type: "geometry",
                nullable: false, oldClrType: typeof(Geometry), oldType: "geometry", oldNullable: true);
        foreach (var column in DrawingTexts)
            migrationBuilder.AlterColumn<string>(name: column, table: "Drawings", type: "text",
                nullable: false, defaultValue: "", oldClrType: typeof(string), oldType: "text", oldNullable: true);
    }
}
