using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// ConflictReportEntries.ResolvedValue takes null: a conflict whose winning lines have no cell
/// value is reported with no resolved value.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260915120800_ConflictResolvedValueOptional")]
public class ConflictResolvedValueOptional : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<string>(
            name: "ResolvedValue",
            table: "ConflictReportEntries",
            type: "text",
            nullable: true,
            oldClrType: typeof(string),
            oldType: "text");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rows without a resolved value would block the NOT NULL, so they get an empty one.
        migrationBuilder.Sql("UPDATE \"ConflictReportEntries\" SET \"ResolvedValue\" = '' WHERE \"ResolvedValue\" IS NULL;");
        migrationBuilder.AlterColumn<string>(
            name: "ResolvedValue",
            table: "ConflictReportEntries",
            type: "text",
            nullable: false,
            defaultValue: "",
            oldClrType: typeof(string),
            oldType: "text",
            oldNullable: true);
    }
}
