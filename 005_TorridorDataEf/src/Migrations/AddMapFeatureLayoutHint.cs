/*
 * EF Core migration whose Up and Down are exact inverses, so rolling back restores the MapFeatures
 * schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// Adds LayoutHint column to MapFeatures.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260914120000_AddMapFeatureLayoutHint")]
public class AddMapFeatureLayoutHint : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no default and simply hold null.
        migrationBuilder.AddColumn<string>(
            name: "LayoutHint",
            table: "MapFeatures",
            type: "text",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback loses any LayoutHint values stored after Up ran.
        migrationBuilder.DropColumn(
            name: "LayoutHint",
            table: "MapFeatures");
    }
}
