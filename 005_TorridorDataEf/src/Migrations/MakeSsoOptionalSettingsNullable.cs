using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// Lets an SSO configuration leave the settings it does not use unset: Notes, ContactEmail,
/// LdapServer and UpnSuffix may hold null (a Microsoft row has no LDAP server, a null UPN suffix
/// sends the user name as typed).
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260915121000_MakeSsoOptionalSettingsNullable")]
public class MakeSsoOptionalSettingsNullable : Migration
{
    private static readonly string[] Columns = ["Notes", "ContactEmail", "LdapServer", "UpnSuffix"];

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var column in Columns)
            migrationBuilder.AlterColumn<string>(name: column, table: "SsoConfigurations", type: "text",
                nullable: true, oldClrType: typeof(string), oldType: "text");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        foreach (var column in Columns)
        {
            migrationBuilder.Sql($"UPDATE \"SsoConfigurations\" SET \"{column}\" = '' WHERE \"{column}\" IS NULL;");
            migrationBuilder.AlterColumn<string>(name: column, table: "SsoConfigurations", type: "text",
                nullable: false, oldClrType: typeof(string), oldType: "text", oldNullable: true);
        }
    }
}
