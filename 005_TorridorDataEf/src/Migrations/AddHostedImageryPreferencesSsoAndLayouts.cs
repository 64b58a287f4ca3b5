/*
 * Up creates four tables with their foreign keys declared inline, then adds columns to the
 * existing Customers and MapFeatures tables, then the indexes, and last the MapFeatures-to-Layouts
 * key, which needs both the LayoutId column and the Layouts table to exist. Customers, Users and
 * Projects must already exist, since the new tables reference them. Down undoes the steps in
 * reverse dependency order and loses any rows held in the new tables or columns; running Up again
 * recreates them empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <summary>
/// Adds the tables the model maps that no earlier migration created: HostedImagery (with
/// DisplayName, Format and Checksum), UserPreferences, SsoConfigurations and Layouts, the default
/// customer flag Customers.IsDefault, and links map features to layouts through MapFeatures.LayoutId.
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260915120000_AddHostedImageryPreferencesSsoAndLayouts")]
public class AddHostedImageryPreferencesSsoAndLayouts : Migration
{
    /// <summary>
    /// Tables are created before the indexes and the late foreign key that name their columns.
    /// PostgreSQL builds an index for each primary key by itself, so only non-key columns get
    /// CreateIndex calls below.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SSO settings stand alone; nothing references them.
        migrationBuilder.CreateTable(
            name: "SsoConfigurations",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                SsoType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                OrganizationName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                Notes = table.Column<string>(type: "text", nullable: true),
                ContactEmail = table.Column<string>(type: "text", nullable: true),
                CloudType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                TenantId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                ClientId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                EmailDomains = table.Column<string>(type: "text", nullable: false),
                LdapServer = table.Column<string>(type: "text", nullable: true),
                LdapPort = table.Column<int>(type: "integer", nullable: true),
                LdapUseSsl = table.Column<bool>(type: "boolean", nullable: true),
                UpnSuffix = table.Column<string>(type: "text", nullable: true),
                DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // The uuid key has no database default, so every insert must supply Id; the same
                // holds for HostedImagery and Layouts.
                table.PrimaryKey("PK_SsoConfigurations", x => x.Id);
            });

        // Imagery belongs to a customer and goes with it. The uploader key has no cascade, so a
        // user who uploaded imagery cannot be deleted while that imagery exists.
        migrationBuilder.CreateTable(
            name: "HostedImagery",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                OriginalFileName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                DisplayName = table.Column<string>(type: "text", nullable: true),
                Format = table.Column<int>(type: "integer", nullable: false),
                Checksum = table.Column<string>(type: "text", nullable: false),
                StoragePath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                FileSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                UploadedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UploadedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                FailureReason = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                ConversionStartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                ConversionCompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                OriginalFileSizeBytes = table.Column<long>(type: "bigint", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_HostedImagery", x => x.Id);
                // The cascade removes imagery rows only; files at StoragePath lie outside the
                // database and are not removed by it. FileSizeBytes and OriginalFileSizeBytes are
                // bigint, so sizes past 2 GiB fit.
                table.ForeignKey(
                    name: "FK_HostedImagery_Customers_CustomerId",
                    column: x => x.CustomerId,
                    principalTable: "Customers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // With onDelete omitted, EF Core emits NO ACTION, which PostgreSQL checks at the
                // end of the deleting statement.
                table.ForeignKey(
                    name: "FK_HostedImagery_Users_UploadedByUserId",
                    column: x => x.UploadedByUserId,
                    principalTable: "Users",
                    principalColumn: "Id");
            });

        // One preference document per user and section, removed with the user.
        migrationBuilder.CreateTable(
            name: "UserPreferences",
            columns: table => new
            {
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                Section = table.Column<string>(type: "text", nullable: false),
                SchemaVersion = table.Column<int>(type: "integer", nullable: false),
                Document = table.Column<string>(type: "text", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The composite key refuses a second row for the same user and section, so writing
                // a section must update the existing row. With UserId as the leading key column,
                // the key's index also serves reading all sections of one user, which is why no
                // separate index on UserId is created.
                table.PrimaryKey("PK_UserPreferences", x => new { x.UserId, x.Section });
                table.ForeignKey(
                    name: "FK_UserPreferences_Users_UserId",
                    column: x => x.UserId,
                    principalTable: "Users",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Layouts hang off a project and go with it.
        migrationBuilder.CreateTable(
            name: "Layouts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                HostProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Spec = table.Column<string>(type: "text", nullable: false),
                ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                Index = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Layouts", x => x.Id);
                // A project delete cascades to its layouts, and the SetNull key added at the end
                // of Up then clears LayoutId on the map features that pointed to those layouts.
                table.ForeignKey(
                    name: "FK_Layouts_Projects_HostProjectId",
                    column: x => x.HostProjectId,
                    principalTable: "Projects",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Databases copied from LocalDB start from InitialCreate's schema, which has no default
        // customer flag; their customers start as not the default.
        migrationBuilder.AddColumn<bool>(
            name: "IsDefault",
            table: "Customers",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so the features already in the table need no value and stay detached.
        migrationBuilder.AddColumn<Guid>(
            name: "LayoutId",
            table: "MapFeatures",
            type: "uuid",
            nullable: true);

        // PostgreSQL does not index foreign-key columns by itself; these indexes let joins and the
        // cascades from Customers and Users find child rows without scanning the table.
        migrationBuilder.CreateIndex(
            name: "IX_HostedImagery_CustomerId",
            table: "HostedImagery",
            column: "CustomerId");

        // Status is not a key; this index serves queries that select imagery by status.
        migrationBuilder.CreateIndex(
            name: "IX_HostedImagery_Status",
            table: "HostedImagery",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_HostedImagery_UploadedByUserId",
            table: "HostedImagery",
            column: "UploadedByUserId");

        migrationBuilder.CreateIndex(
            name: "IX_Layouts_HostProjectId",
            table: "Layouts",
            column: "HostProjectId");

        // Like Status above, Enabled and SsoType are plain filter columns with no key behind them.
        migrationBuilder.CreateIndex(
            name: "IX_SsoConfigurations_Enabled",
            table: "SsoConfigurations",
            column: "Enabled");

        migrationBuilder.CreateIndex(
            name: "IX_SsoConfigurations_SsoType",
            table: "SsoConfigurations",
            column: "SsoType");

        // Built before the key below; when a layout is deleted, the SetNull action can use it to
        // find that layout's features without scanning MapFeatures.
        migrationBuilder.CreateIndex(
            name: "IX_MapFeatures_LayoutId",
            table: "MapFeatures",
            column: "LayoutId");

        // Deleting a layout detaches its features (sets LayoutId to null) instead of deleting
        // them.
        migrationBuilder.AddForeignKey(
            name: "FK_MapFeatures_Layouts_LayoutId",
            table: "MapFeatures",
            column: "LayoutId",
            principalTable: "Layouts",
            principalColumn: "Id",
            onDelete: ReferentialAction.SetNull);
    }

    /// <summary>
    /// Every value stored in the dropped tables and columns is lost; running Up again brings them
    /// back empty, with IsDefault false on every customer.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The key and index on LayoutId go before the column, and the column before Layouts, which
        // it references.
        migrationBuilder.DropForeignKey(
            name: "FK_MapFeatures_Layouts_LayoutId",
            table: "MapFeatures");

        migrationBuilder.DropIndex(
            name: "IX_MapFeatures_LayoutId",
            table: "MapFeatures");

        migrationBuilder.DropColumn(
            name: "LayoutId",
            table: "MapFeatures");

        // Any customer marked as the default loses that mark here.
        migrationBuilder.DropColumn(
            name: "IsDefault",
            table: "Customers");

        // Dropping a table also drops its indexes and foreign keys, so none of the four tables
        // needs DropIndex or DropForeignKey calls first.
        migrationBuilder.DropTable(
            name: "HostedImagery");

        // Layouts can go only because the MapFeatures key that referenced it was dropped at the
        // top of Down.
        migrationBuilder.DropTable(
            name: "Layouts");

        // None of the tables in this migration references SsoConfigurations or UserPreferences, so
        // their place in this order is free.
        migrationBuilder.DropTable(
            name: "SsoConfigurations");

        migrationBuilder.DropTable(
            name: "UserPreferences");
    }
}
