/*
 * Adds a fixed set of PostgreSQL foreign keys to an existing schema as one EF Core migration,
 * through fifty-one separate PL/pgSQL DO blocks sent by MigrationBuilder.Sql. Every block follows
 * the same template and touches only its own constraint. It looks the name up in pg_constraint,
 * counts child rows whose non-null key has no parent row, then adds the constraint either checked
 * against existing data or marked NOT VALID. The blocks share no state, since each declares its
 * own orphan_count. They run in the listed order, and a SQL error raised in any block stops the
 * migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Torridor.DataEf.Migrations;

/// <inheritdoc />
/// <summary>
/// Restores FK constraints that the EF Core migration history expected to exist but
/// which are missing from the live database.
///
/// Each FK is added inside a defensive PL/pgSQL block:
///   1. Skip if the constraint already exists (idempotent).
///   2. Count orphan rows that would violate the FK.
///   3. If 0 orphans: add normally (validated).
///   4. Else: add as NOT VALID so it enforces on future writes without requiring
///      a manual data cleanup pass. Re-validate later with:
///         ALTER TABLE &lt;t&gt; VALIDATE CONSTRAINT &lt;name&gt;;
/// </summary>
[DbContext(typeof(TorridorDbContext))]
[Migration("20260507213513_RestoreMissingForeignKeys")]
public partial class RestoreMissingForeignKeys : Migration
{
    /// <summary>
    /// Runs the DO blocks one after another, and no block reads another's outcome, so their order
    /// changes only the sequence of notices. Inside each script the doubled quotes of the C#
    /// verbatim string become single double quotes in SQL. This keeps identifiers such as Users and
    /// CustomerId case-sensitive instead of letting PostgreSQL fold them to lower case. Each
    /// constraint name appears several times per block: the lookup, the skip notice, both ADD
    /// CONSTRAINT clauses and both result messages. Renaming a constraint therefore means editing
    /// every occurrence.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
// Users.CustomerId to Customers.Id with ON DELETE CASCADE, so deleting a customer deletes its user
// rows, and through the Logins constraint that follows, their logins. The LEFT JOIN keeps every
// child row and leaves p.Id null where no parent matches. Example: user rows with CustomerId 5, 9
// and null, with only customer 5 present, give orphan_count 1 and take the NOT VALID branch.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Users_Customers_CustomerId') THEN
        RAISE NOTICE 'FK_Users_Customers_CustomerId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Users"" c
    LEFT JOIN ""Customers"" p ON p.""Id"" = c.""CustomerId""
    WHERE c.""CustomerId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Users""
        ADD CONSTRAINT ""FK_Users_Customers_CustomerId""
        FOREIGN KEY (""CustomerId"") REFERENCES ""Customers"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_Users_Customers_CustomerId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Users""
        ADD CONSTRAINT ""FK_Users_Customers_CustomerId""
        FOREIGN KEY (""CustomerId"") REFERENCES ""Customers"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_Users_Customers_CustomerId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Logins.UserAccountId to Users.Id, cascading. The existence test matches on conname alone, so a
// constraint with this name on any table or schema makes the block print the skip notice and
// RETURN. RETURN leaves only this DO block, and the following Sql calls still run. A validated add
// scans all of Logins, while the NOT VALID form skips that scan.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Logins_Users_UserAccountId') THEN
        RAISE NOTICE 'FK_Logins_Users_UserAccountId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Logins"" c
    LEFT JOIN ""Users"" p ON p.""Id"" = c.""UserAccountId""
    WHERE c.""UserAccountId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Logins""
        ADD CONSTRAINT ""FK_Logins_Users_UserAccountId""
        FOREIGN KEY (""UserAccountId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_Logins_Users_UserAccountId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Logins""
        ADD CONSTRAINT ""FK_Logins_Users_UserAccountId""
        FOREIGN KEY (""UserAccountId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_Logins_Users_UserAccountId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Self-reference: CommandHistory.PreviousCommandId points at another CommandHistory row, so the
// join uses one table under two aliases, c for the referring row and p for the target. No ON
// DELETE clause is given, so PostgreSQL's default NO ACTION applies. Deleting a command that
// another row still names in PreviousCommandId raises an error. Rows with a null PreviousCommandId
// are not counted.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_CommandHistory_CommandHistory_PreviousCommandId') THEN
        RAISE NOTICE 'FK_CommandHistory_CommandHistory_PreviousCommandId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""CommandHistory"" c
    LEFT JOIN ""CommandHistory"" p ON p.""Id"" = c.""PreviousCommandId""
    WHERE c.""PreviousCommandId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""CommandHistory""
        ADD CONSTRAINT ""FK_CommandHistory_CommandHistory_PreviousCommandId""
        FOREIGN KEY (""PreviousCommandId"") REFERENCES ""CommandHistory"" (""Id"");
        RAISE NOTICE 'FK_CommandHistory_CommandHistory_PreviousCommandId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""CommandHistory""
        ADD CONSTRAINT ""FK_CommandHistory_CommandHistory_PreviousCommandId""
        FOREIGN KEY (""PreviousCommandId"") REFERENCES ""CommandHistory"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_CommandHistory_CommandHistory_PreviousCommandId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Projects.BasemapId to BaseMaps.BaseMapId; the referenced column here is BaseMapId rather than
// Id, and the join compares against that same column so the count matches what the constraint
// checks. Because identifiers are quoted, BasemapId and BaseMapId are distinct, case-sensitive
// names and must stay spelled as they are. ALTER TABLE fails unless BaseMapId carries a primary
// key or unique constraint. With NO ACTION, a referenced base map cannot be deleted.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Projects_BaseMaps_BasemapId') THEN
        RAISE NOTICE 'FK_Projects_BaseMaps_BasemapId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Projects"" c
    LEFT JOIN ""BaseMaps"" p ON p.""BaseMapId"" = c.""BasemapId""
    WHERE c.""BasemapId"" IS NOT NULL AND p.""BaseMapId"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Projects""
        ADD CONSTRAINT ""FK_Projects_BaseMaps_BasemapId""
        FOREIGN KEY (""BasemapId"") REFERENCES ""BaseMaps"" (""BaseMapId"");
        RAISE NOTICE 'FK_Projects_BaseMaps_BasemapId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Projects""
        ADD CONSTRAINT ""FK_Projects_BaseMaps_BasemapId""
        FOREIGN KEY (""BasemapId"") REFERENCES ""BaseMaps"" (""BaseMapId"") NOT VALID;
        RAISE WARNING 'FK_Projects_BaseMaps_BasemapId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Projects.LastCommandId to CommandHistory.Id with default NO ACTION on delete. Together with the
// cascading CommandHistory.HostProjectId constraint at the end of Up, this makes the two tables
// reference each other. Both still add independently, because adding a foreign key needs only the
// parent's unique key and the existing rows, not other constraints. Deleting a command that a
// project names as its LastCommandId is rejected while that reference stands.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Projects_CommandHistory_LastCommandId') THEN
        RAISE NOTICE 'FK_Projects_CommandHistory_LastCommandId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Projects"" c
    LEFT JOIN ""CommandHistory"" p ON p.""Id"" = c.""LastCommandId""
    WHERE c.""LastCommandId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Projects""
        ADD CONSTRAINT ""FK_Projects_CommandHistory_LastCommandId""
        FOREIGN KEY (""LastCommandId"") REFERENCES ""CommandHistory"" (""Id"");
        RAISE NOTICE 'FK_Projects_CommandHistory_LastCommandId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Projects""
        ADD CONSTRAINT ""FK_Projects_CommandHistory_LastCommandId""
        FOREIGN KEY (""LastCommandId"") REFERENCES ""CommandHistory"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_Projects_CommandHistory_LastCommandId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Decorations.HostProjectId to Projects.Id, cascading, one of several HostProjectId constraints
// here that let a project deletion remove dependent rows. An empty Decorations table yields
// COUNT(*) 0 and so the validated branch. The WARNING in the other branch fills the % placeholder
// with orphan_count and does not abort the block, so the migration continues with the constraint
// in place.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Decorations_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_Decorations_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Decorations"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Decorations""
        ADD CONSTRAINT ""FK_Decorations_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_Decorations_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Decorations""
        ADD CONSTRAINT ""FK_Decorations_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_Decorations_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// Drawings.HostProjectId to Projects.Id, cascading. Unlike the CommandHistory self-reference,
// parent and child are different tables, so the aliases c and p name Drawings and Projects. Once
// added, even as NOT VALID, the constraint rejects any insert, or any update of HostProjectId,
// that names a missing project. Rows that were already orphans are left as they are.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_Drawings_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_Drawings_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""Drawings"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""Drawings""
        ADD CONSTRAINT ""FK_Drawings_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_Drawings_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""Drawings""
        ADD CONSTRAINT ""FK_Drawings_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_Drawings_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// MapLayers.HostProjectId to Projects.Id, cascading. MapFeatures.LayerId and
// BackgroundFiles.HostLayerId cascade from MapLayers further down. A delete on Projects therefore
// cascades to its layers, and each deleted layer cascades to the MapFeatures and BackgroundFiles
// rows that reference it.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_MapLayers_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_MapLayers_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""MapLayers"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""MapLayers""
        ADD CONSTRAINT ""FK_MapLayers_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_MapLayers_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""MapLayers""
        ADD CONSTRAINT ""FK_MapLayers_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_MapLayers_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectAccessRequests.ProjectId to Projects.Id, cascading. This table gets a second constraint
// in the next block, on UserId, and each is counted separately. A request row lacking both its
// project and its user counts once here and once there. The count runs before ALTER TABLE so that
// a table with orphans still receives the constraint instead of failing validation.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectAccessRequests_Projects_ProjectId') THEN
        RAISE NOTICE 'FK_ProjectAccessRequests_Projects_ProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectAccessRequests"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""ProjectId""
    WHERE c.""ProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectAccessRequests""
        ADD CONSTRAINT ""FK_ProjectAccessRequests_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectAccessRequests_Projects_ProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectAccessRequests""
        ADD CONSTRAINT ""FK_ProjectAccessRequests_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectAccessRequests_Projects_ProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectAccessRequests.UserId to Users.Id, cascading, so removing either the project or the user
// removes the request. In the LEFT JOIN a null UserId also finds no parent and leaves p.Id null.
// The explicit UserId IS NOT NULL filter therefore matters: without it, nullable rows would be
// counted as orphans even though the constraint accepts them.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectAccessRequests_Users_UserId') THEN
        RAISE NOTICE 'FK_ProjectAccessRequests_Users_UserId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectAccessRequests"" c
    LEFT JOIN ""Users"" p ON p.""Id"" = c.""UserId""
    WHERE c.""UserId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectAccessRequests""
        ADD CONSTRAINT ""FK_ProjectAccessRequests_Users_UserId""
        FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectAccessRequests_Users_UserId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectAccessRequests""
        ADD CONSTRAINT ""FK_ProjectAccessRequests_Users_UserId""
        FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectAccessRequests_Users_UserId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectAttributes.HostProjectId to Projects.Id, cascading. COUNT(*) returns bigint, which is why
// orphan_count is declared BIGINT. The branch compares it with 0 exactly, so a single unmatched
// row is enough to choose NOT VALID. Example: 1,000 attribute rows with 2 pointing at absent
// projects produce the warning with 2, and those 2 rows stay in place.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectAttributes_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_ProjectAttributes_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectAttributes"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectAttributes""
        ADD CONSTRAINT ""FK_ProjectAttributes_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectAttributes_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectAttributes""
        ADD CONSTRAINT ""FK_ProjectAttributes_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectAttributes_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectCriteria.HostProjectId to Projects.Id, cascading. The name check looks only at
// pg_constraint, not at whether a constraint of this name has the same columns, target or delete
// rule. A constraint already carrying this name is kept exactly as it is, whatever its definition
// or validation state.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectCriteria_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_ProjectCriteria_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectCriteria"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectCriteria""
        ADD CONSTRAINT ""FK_ProjectCriteria_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectCriteria_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectCriteria""
        ADD CONSTRAINT ""FK_ProjectCriteria_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectCriteria_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectUsers.ProjectId to Projects.Id, cascading; it is paired with the UserId constraint in the
// next block, so each row is tied to both a project and a user. The skip notice and RETURN turn a
// repeated run, or a database that already has the constraint, into a no-op for this block.
// Without them, ALTER TABLE would fail with a duplicate-name error.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectUsers_Projects_ProjectId') THEN
        RAISE NOTICE 'FK_ProjectUsers_Projects_ProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectUsers"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""ProjectId""
    WHERE c.""ProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectUsers""
        ADD CONSTRAINT ""FK_ProjectUsers_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectUsers_Projects_ProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectUsers""
        ADD CONSTRAINT ""FK_ProjectUsers_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectUsers_Projects_ProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ProjectUsers.UserId to Users.Id, cascading. Users itself cascades from Customers in the first
// block, so a customer deletion can reach ProjectUsers, ProjectAccessRequests and Logins rows
// through their user. The orphan count uses the same join column as the FOREIGN KEY clause, so it
// describes the rows that a validated add would reject.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ProjectUsers_Users_UserId') THEN
        RAISE NOTICE 'FK_ProjectUsers_Users_UserId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ProjectUsers"" c
    LEFT JOIN ""Users"" p ON p.""Id"" = c.""UserId""
    WHERE c.""UserId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ProjectUsers""
        ADD CONSTRAINT ""FK_ProjectUsers_Users_UserId""
        FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ProjectUsers_Users_UserId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ProjectUsers""
        ADD CONSTRAINT ""FK_ProjectUsers_Users_UserId""
        FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ProjectUsers_Users_UserId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// MapFeatures.LayerId to MapLayers.Id, cascading. MapFeatures is the parent in many later blocks:
// FeatureAttributes, FeatureCats, FeatureFaces, FeatureRelationships, SitedExplosives,
// FeatureOperatingLines and AnalysisFeatures. A cascade from a layer continues through whichever
// of those child constraints cascade.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_MapFeatures_MapLayers_LayerId') THEN
        RAISE NOTICE 'FK_MapFeatures_MapLayers_LayerId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""MapFeatures"" c
    LEFT JOIN ""MapLayers"" p ON p.""Id"" = c.""LayerId""
    WHERE c.""LayerId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""MapFeatures""
        ADD CONSTRAINT ""FK_MapFeatures_MapLayers_LayerId""
        FOREIGN KEY (""LayerId"") REFERENCES ""MapLayers"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_MapFeatures_MapLayers_LayerId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""MapFeatures""
        ADD CONSTRAINT ""FK_MapFeatures_MapLayers_LayerId""
        FOREIGN KEY (""LayerId"") REFERENCES ""MapLayers"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_MapFeatures_MapLayers_LayerId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// MapFeatures.HostProjectId to Projects.Id without an ON DELETE clause, so default NO ACTION
// applies here, while the layer constraint cascades. Deleting a project therefore depends on no
// MapFeatures row still naming it when the check runs. Both branches use the same definition apart
// from NOT VALID, so the delete rule is identical whichever branch runs.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_MapFeatures_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_MapFeatures_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""MapFeatures"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""MapFeatures""
        ADD CONSTRAINT ""FK_MapFeatures_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"");
        RAISE NOTICE 'FK_MapFeatures_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""MapFeatures""
        ADD CONSTRAINT ""FK_MapFeatures_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_MapFeatures_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureAttributes.HostFeatureId to MapFeatures.Id, cascading. The child alias c and parent alias
// p are reused in every block, and only the table, column and constraint names change. A further
// constraint can be added by copying a block and replacing all of those names, including the ones
// inside the RAISE strings.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureAttributes_MapFeatures_HostFeatureId') THEN
        RAISE NOTICE 'FK_FeatureAttributes_MapFeatures_HostFeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureAttributes"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""HostFeatureId""
    WHERE c.""HostFeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureAttributes""
        ADD CONSTRAINT ""FK_FeatureAttributes_MapFeatures_HostFeatureId""
        FOREIGN KEY (""HostFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_FeatureAttributes_MapFeatures_HostFeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureAttributes""
        ADD CONSTRAINT ""FK_FeatureAttributes_MapFeatures_HostFeatureId""
        FOREIGN KEY (""HostFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_FeatureAttributes_MapFeatures_HostFeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureCats.HostFeatureId to MapFeatures.Id, cascading. A NOT VALID constraint is still recorded
// in pg_constraint. On a later run the existence check therefore reports it as already present,
// and the orphan count is not computed or shown again.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureCats_MapFeatures_HostFeatureId') THEN
        RAISE NOTICE 'FK_FeatureCats_MapFeatures_HostFeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureCats"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""HostFeatureId""
    WHERE c.""HostFeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureCats""
        ADD CONSTRAINT ""FK_FeatureCats_MapFeatures_HostFeatureId""
        FOREIGN KEY (""HostFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_FeatureCats_MapFeatures_HostFeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureCats""
        ADD CONSTRAINT ""FK_FeatureCats_MapFeatures_HostFeatureId""
        FOREIGN KEY (""HostFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_FeatureCats_MapFeatures_HostFeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureFaces.ParentFeatureId to MapFeatures.Id, cascading. FeatureFaces is in turn referenced by
// EncumberanceResults.EsFaceId, EncumberanceResults.PesFaceId and
// PlanningCalculationResults.PesFaceId, all with NO ACTION. A face still named by one of those
// result rows cannot be removed, directly or by cascade from its feature, while the reference
// remains.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureFaces_MapFeatures_ParentFeatureId') THEN
        RAISE NOTICE 'FK_FeatureFaces_MapFeatures_ParentFeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureFaces"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""ParentFeatureId""
    WHERE c.""ParentFeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureFaces""
        ADD CONSTRAINT ""FK_FeatureFaces_MapFeatures_ParentFeatureId""
        FOREIGN KEY (""ParentFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_FeatureFaces_MapFeatures_ParentFeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureFaces""
        ADD CONSTRAINT ""FK_FeatureFaces_MapFeatures_ParentFeatureId""
        FOREIGN KEY (""ParentFeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_FeatureFaces_MapFeatures_ParentFeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureRelationships.EsId to MapFeatures.Id with default NO ACTION. The same table references
// MapFeatures again through PesId in the next block, and PostgreSQL keeps the two as separate,
// separately named constraints. Each column gets its own orphan count and its own choice between
// validated and NOT VALID.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureRelationships_MapFeatures_EsId') THEN
        RAISE NOTICE 'FK_FeatureRelationships_MapFeatures_EsId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureRelationships"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""EsId""
    WHERE c.""EsId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureRelationships""
        ADD CONSTRAINT ""FK_FeatureRelationships_MapFeatures_EsId""
        FOREIGN KEY (""EsId"") REFERENCES ""MapFeatures"" (""Id"");
        RAISE NOTICE 'FK_FeatureRelationships_MapFeatures_EsId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureRelationships""
        ADD CONSTRAINT ""FK_FeatureRelationships_MapFeatures_EsId""
        FOREIGN KEY (""EsId"") REFERENCES ""MapFeatures"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_FeatureRelationships_MapFeatures_EsId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureRelationships.PesId to MapFeatures.Id, also NO ACTION. Example: a relationship row with
// EsId 3 and PesId 8, where feature 3 exists and 8 does not, counts as zero orphans for EsId and
// one here. The EsId constraint can then be validated while this one is added NOT VALID.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureRelationships_MapFeatures_PesId') THEN
        RAISE NOTICE 'FK_FeatureRelationships_MapFeatures_PesId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureRelationships"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""PesId""
    WHERE c.""PesId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureRelationships""
        ADD CONSTRAINT ""FK_FeatureRelationships_MapFeatures_PesId""
        FOREIGN KEY (""PesId"") REFERENCES ""MapFeatures"" (""Id"");
        RAISE NOTICE 'FK_FeatureRelationships_MapFeatures_PesId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureRelationships""
        ADD CONSTRAINT ""FK_FeatureRelationships_MapFeatures_PesId""
        FOREIGN KEY (""PesId"") REFERENCES ""MapFeatures"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_FeatureRelationships_MapFeatures_PesId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// SitedExplosives.PesId to MapFeatures.Id, cascading. SitedExplosives is the parent for
// ExplosiveAttributes, which cascades. It is also the parent for the SitedExplosiveId and
// SitedHzdId columns of both calculation-result tables, which do not cascade. A delete cascading
// from a feature to its sited explosives succeeds only if no such result row still names them.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_SitedExplosives_MapFeatures_PesId') THEN
        RAISE NOTICE 'FK_SitedExplosives_MapFeatures_PesId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""SitedExplosives"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""PesId""
    WHERE c.""PesId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""SitedExplosives""
        ADD CONSTRAINT ""FK_SitedExplosives_MapFeatures_PesId""
        FOREIGN KEY (""PesId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_SitedExplosives_MapFeatures_PesId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""SitedExplosives""
        ADD CONSTRAINT ""FK_SitedExplosives_MapFeatures_PesId""
        FOREIGN KEY (""PesId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_SitedExplosives_MapFeatures_PesId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// EncumberanceResults.FeatureId to AnalysisFeatures.Id, cascading. AnalysisFeatures gets its own
// constraints, to AnalysisSets and MapFeatures, only near the end of the method. Adding this one
// first works, because a foreign key needs the parent table and its unique key, not the parent's
// own foreign keys.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EncumberanceResults_AnalysisFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_EncumberanceResults_AnalysisFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""EncumberanceResults"" c
    LEFT JOIN ""AnalysisFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_EncumberanceResults_AnalysisFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_EncumberanceResults_AnalysisFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// EncumberanceResults.EsFaceId to FeatureFaces.Id, NO ACTION on delete. The IS NOT NULL filter
// leaves rows without a face reference out of the count, and the constraint accepts them likewise.
// A column holding many nulls and no dangling values can still be added validated.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EncumberanceResults_FeatureFaces_EsFaceId') THEN
        RAISE NOTICE 'FK_EncumberanceResults_FeatureFaces_EsFaceId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""EncumberanceResults"" c
    LEFT JOIN ""FeatureFaces"" p ON p.""Id"" = c.""EsFaceId""
    WHERE c.""EsFaceId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_FeatureFaces_EsFaceId""
        FOREIGN KEY (""EsFaceId"") REFERENCES ""FeatureFaces"" (""Id"");
        RAISE NOTICE 'FK_EncumberanceResults_FeatureFaces_EsFaceId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_FeatureFaces_EsFaceId""
        FOREIGN KEY (""EsFaceId"") REFERENCES ""FeatureFaces"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_EncumberanceResults_FeatureFaces_EsFaceId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// EncumberanceResults.PesFaceId to FeatureFaces.Id, NO ACTION, mirroring the EsFaceId block. The
// two are separate DO blocks, so if the EsFaceId constraint already existed and was skipped, this
// one is still checked and added on its own.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EncumberanceResults_FeatureFaces_PesFaceId') THEN
        RAISE NOTICE 'FK_EncumberanceResults_FeatureFaces_PesFaceId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""EncumberanceResults"" c
    LEFT JOIN ""FeatureFaces"" p ON p.""Id"" = c.""PesFaceId""
    WHERE c.""PesFaceId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_FeatureFaces_PesFaceId""
        FOREIGN KEY (""PesFaceId"") REFERENCES ""FeatureFaces"" (""Id"");
        RAISE NOTICE 'FK_EncumberanceResults_FeatureFaces_PesFaceId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""EncumberanceResults""
        ADD CONSTRAINT ""FK_EncumberanceResults_FeatureFaces_PesFaceId""
        FOREIGN KEY (""PesFaceId"") REFERENCES ""FeatureFaces"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_EncumberanceResults_FeatureFaces_PesFaceId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ExplosiveAttributes.HostExposiveId to SitedExplosives.Id, cascading. The column name
// HostExposiveId appears exactly as written in the constraint name, the join and both FOREIGN KEY
// clauses. Because identifiers are quoted, changing the spelling in one place would refer to a
// different column and make the block fail if that column does not exist.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ExplosiveAttributes_SitedExplosives_HostExposiveId') THEN
        RAISE NOTICE 'FK_ExplosiveAttributes_SitedExplosives_HostExposiveId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ExplosiveAttributes"" c
    LEFT JOIN ""SitedExplosives"" p ON p.""Id"" = c.""HostExposiveId""
    WHERE c.""HostExposiveId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ExplosiveAttributes""
        ADD CONSTRAINT ""FK_ExplosiveAttributes_SitedExplosives_HostExposiveId""
        FOREIGN KEY (""HostExposiveId"") REFERENCES ""SitedExplosives"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ExplosiveAttributes_SitedExplosives_HostExposiveId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ExplosiveAttributes""
        ADD CONSTRAINT ""FK_ExplosiveAttributes_SitedExplosives_HostExposiveId""
        FOREIGN KEY (""HostExposiveId"") REFERENCES ""SitedExplosives"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ExplosiveAttributes_SitedExplosives_HostExposiveId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PlanningCalculationResults.FeatureId to AnalysisFeatures.Id, cascading. This table receives four
// constraints in a row, and only this one cascades. Removing an analysis feature removes its
// planning results, while the face and sited-explosive references that follow use NO ACTION.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PlanningCalculationResults_AnalysisFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_PlanningCalculationResults_AnalysisFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PlanningCalculationResults"" c
    LEFT JOIN ""AnalysisFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_PlanningCalculationResults_AnalysisFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_PlanningCalculationResults_AnalysisFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PlanningCalculationResults.PesFaceId to FeatureFaces.Id, NO ACTION. Whichever branch runs, the
// constraint has the same name, column and target, so anything looking it up by name finds it in
// either state. Only the convalidated flag in pg_constraint differs.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PlanningCalculationResults_FeatureFaces_PesFaceId') THEN
        RAISE NOTICE 'FK_PlanningCalculationResults_FeatureFaces_PesFaceId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PlanningCalculationResults"" c
    LEFT JOIN ""FeatureFaces"" p ON p.""Id"" = c.""PesFaceId""
    WHERE c.""PesFaceId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_FeatureFaces_PesFaceId""
        FOREIGN KEY (""PesFaceId"") REFERENCES ""FeatureFaces"" (""Id"");
        RAISE NOTICE 'FK_PlanningCalculationResults_FeatureFaces_PesFaceId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_FeatureFaces_PesFaceId""
        FOREIGN KEY (""PesFaceId"") REFERENCES ""FeatureFaces"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PlanningCalculationResults_FeatureFaces_PesFaceId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PlanningCalculationResults.SitedExplosiveId to SitedExplosives.Id, NO ACTION. A sited explosive
// named by a planning result cannot be deleted while that reference stands. Because planning
// results cascade from AnalysisFeatures, deleting a result's analysis feature deletes that result
// and with it the reference.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId') THEN
        RAISE NOTICE 'FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PlanningCalculationResults"" c
    LEFT JOIN ""SitedExplosives"" p ON p.""Id"" = c.""SitedExplosiveId""
    WHERE c.""SitedExplosiveId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId""
        FOREIGN KEY (""SitedExplosiveId"") REFERENCES ""SitedExplosives"" (""Id"");
        RAISE NOTICE 'FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId""
        FOREIGN KEY (""SitedExplosiveId"") REFERENCES ""SitedExplosives"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PlanningCalculationResults.SitedHzdId to SitedExplosives.Id, NO ACTION, the second reference
// from this table to SitedExplosives. One result row can point at two different sited explosives,
// or at the same one twice. Each column is counted and constrained independently.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PlanningCalculationResults_SitedExplosives_SitedHzdId') THEN
        RAISE NOTICE 'FK_PlanningCalculationResults_SitedExplosives_SitedHzdId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PlanningCalculationResults"" c
    LEFT JOIN ""SitedExplosives"" p ON p.""Id"" = c.""SitedHzdId""
    WHERE c.""SitedHzdId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_SitedExplosives_SitedHzdId""
        FOREIGN KEY (""SitedHzdId"") REFERENCES ""SitedExplosives"" (""Id"");
        RAISE NOTICE 'FK_PlanningCalculationResults_SitedExplosives_SitedHzdId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PlanningCalculationResults""
        ADD CONSTRAINT ""FK_PlanningCalculationResults_SitedExplosives_SitedHzdId""
        FOREIGN KEY (""SitedHzdId"") REFERENCES ""SitedExplosives"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PlanningCalculationResults_SitedExplosives_SitedHzdId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PesEsCalculationResults.AnalysisFeatureId to AnalysisFeatures.Id with NO ACTION, while the
// FeatureId constraint in the next block targets the same parent table but cascades. When an
// analysis feature is deleted, rows naming it through FeatureId are deleted. A row naming it only
// through AnalysisFeatureId makes the delete fail.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId') THEN
        RAISE NOTICE 'FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PesEsCalculationResults"" c
    LEFT JOIN ""AnalysisFeatures"" p ON p.""Id"" = c.""AnalysisFeatureId""
    WHERE c.""AnalysisFeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId""
        FOREIGN KEY (""AnalysisFeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"");
        RAISE NOTICE 'FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId""
        FOREIGN KEY (""AnalysisFeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PesEsCalculationResults.FeatureId to AnalysisFeatures.Id, cascading. Its orphan count is
// separate from the AnalysisFeatureId one. A row with a valid FeatureId and a dangling
// AnalysisFeatureId is counted only in the previous block.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PesEsCalculationResults_AnalysisFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_PesEsCalculationResults_AnalysisFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PesEsCalculationResults"" c
    LEFT JOIN ""AnalysisFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_PesEsCalculationResults_AnalysisFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_PesEsCalculationResults_AnalysisFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PesEsCalculationResults.EncumberanceiD to EncumberanceResults.Id, NO ACTION. Being quoted, the
// column name must keep its lower-case i and upper-case D exactly. An EncumberanceResults row
// still named here cannot be deleted while that row remains, including by a cascade arriving from
// AnalysisFeatures through EncumberanceResults.FeatureId.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD') THEN
        RAISE NOTICE 'FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PesEsCalculationResults"" c
    LEFT JOIN ""EncumberanceResults"" p ON p.""Id"" = c.""EncumberanceiD""
    WHERE c.""EncumberanceiD"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD""
        FOREIGN KEY (""EncumberanceiD"") REFERENCES ""EncumberanceResults"" (""Id"");
        RAISE NOTICE 'FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD""
        FOREIGN KEY (""EncumberanceiD"") REFERENCES ""EncumberanceResults"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PesEsCalculationResults.SitedExplosiveId to SitedExplosives.Id, NO ACTION, matching the
// PlanningCalculationResults constraint on the column of the same name. Each block recomputes its
// count directly from the tables, so constraints added earlier in this method have no effect on
// the count here.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId') THEN
        RAISE NOTICE 'FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PesEsCalculationResults"" c
    LEFT JOIN ""SitedExplosives"" p ON p.""Id"" = c.""SitedExplosiveId""
    WHERE c.""SitedExplosiveId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId""
        FOREIGN KEY (""SitedExplosiveId"") REFERENCES ""SitedExplosives"" (""Id"");
        RAISE NOTICE 'FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId""
        FOREIGN KEY (""SitedExplosiveId"") REFERENCES ""SitedExplosives"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// PesEsCalculationResults.SitedHzdId to SitedExplosives.Id, NO ACTION. With this block, every
// sited-explosive reference from both calculation-result tables uses NO ACTION. A sited explosive
// can be deleted only after the result rows naming it in any of those columns are gone or
// re-pointed.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PesEsCalculationResults_SitedExplosives_SitedHzdId') THEN
        RAISE NOTICE 'FK_PesEsCalculationResults_SitedExplosives_SitedHzdId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""PesEsCalculationResults"" c
    LEFT JOIN ""SitedExplosives"" p ON p.""Id"" = c.""SitedHzdId""
    WHERE c.""SitedHzdId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_SitedExplosives_SitedHzdId""
        FOREIGN KEY (""SitedHzdId"") REFERENCES ""SitedExplosives"" (""Id"");
        RAISE NOTICE 'FK_PesEsCalculationResults_SitedExplosives_SitedHzdId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""PesEsCalculationResults""
        ADD CONSTRAINT ""FK_PesEsCalculationResults_SitedExplosives_SitedHzdId""
        FOREIGN KEY (""SitedHzdId"") REFERENCES ""SitedExplosives"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_PesEsCalculationResults_SitedExplosives_SitedHzdId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_TodoItems_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_TodoItems_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""TodoItems"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""TodoItems""
        ADD CONSTRAINT ""FK_TodoItems_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_TodoItems_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""TodoItems""
        ADD CONSTRAINT ""FK_TodoItems_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_TodoItems_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// OperatingLines.ProjectId to Projects.Id, cascading. OperatingLines is the parent for
// FeatureOperatingLines and both OperatingLineCells columns that follow. A project deletion
// cascades into its operating lines and from there into FeatureOperatingLines and into cells
// through FromOperatingLineId.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_OperatingLines_Projects_ProjectId') THEN
        RAISE NOTICE 'FK_OperatingLines_Projects_ProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""OperatingLines"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""ProjectId""
    WHERE c.""ProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""OperatingLines""
        ADD CONSTRAINT ""FK_OperatingLines_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_OperatingLines_Projects_ProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""OperatingLines""
        ADD CONSTRAINT ""FK_OperatingLines_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_OperatingLines_Projects_ProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// RelationshipBuildRuns.ProjectId to Projects.Id, cascading. ConflictReportEntries and
// RelationshipBuildSnapshots cascade from build runs further down, so deleting a project also
// removes those rows through its runs.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_RelationshipBuildRuns_Projects_ProjectId') THEN
        RAISE NOTICE 'FK_RelationshipBuildRuns_Projects_ProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""RelationshipBuildRuns"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""ProjectId""
    WHERE c.""ProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""RelationshipBuildRuns""
        ADD CONSTRAINT ""FK_RelationshipBuildRuns_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_RelationshipBuildRuns_Projects_ProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""RelationshipBuildRuns""
        ADD CONSTRAINT ""FK_RelationshipBuildRuns_Projects_ProjectId""
        FOREIGN KEY (""ProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_RelationshipBuildRuns_Projects_ProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureOperatingLines.FeatureId to MapFeatures.Id, cascading. Together with the OperatingLineId
// constraint that follows, each row refers to one feature and one operating line and is deleted
// when either parent is deleted. Rows orphaned on either side are counted separately in the two
// blocks.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureOperatingLines_MapFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_FeatureOperatingLines_MapFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureOperatingLines"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureOperatingLines""
        ADD CONSTRAINT ""FK_FeatureOperatingLines_MapFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_FeatureOperatingLines_MapFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureOperatingLines""
        ADD CONSTRAINT ""FK_FeatureOperatingLines_MapFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""MapFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_FeatureOperatingLines_MapFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// FeatureOperatingLines.OperatingLineId to OperatingLines.Id, cascading. OperatingLines itself
// cascades from Projects, so a row can also be removed through its operating line's project. The
// skip check before the count avoids scanning FeatureOperatingLines again when the constraint is
// already present.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_FeatureOperatingLines_OperatingLines_OperatingLineId') THEN
        RAISE NOTICE 'FK_FeatureOperatingLines_OperatingLines_OperatingLineId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""FeatureOperatingLines"" c
    LEFT JOIN ""OperatingLines"" p ON p.""Id"" = c.""OperatingLineId""
    WHERE c.""OperatingLineId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""FeatureOperatingLines""
        ADD CONSTRAINT ""FK_FeatureOperatingLines_OperatingLines_OperatingLineId""
        FOREIGN KEY (""OperatingLineId"") REFERENCES ""OperatingLines"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_FeatureOperatingLines_OperatingLines_OperatingLineId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""FeatureOperatingLines""
        ADD CONSTRAINT ""FK_FeatureOperatingLines_OperatingLines_OperatingLineId""
        FOREIGN KEY (""OperatingLineId"") REFERENCES ""OperatingLines"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_FeatureOperatingLines_OperatingLines_OperatingLineId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// OperatingLineCells.FromOperatingLineId to OperatingLines.Id, cascading, whereas the
// ToOperatingLineId constraint in the next block does not cascade. Deleting an operating line
// removes the cells that start from it. A remaining cell whose ToOperatingLineId names that line
// makes the delete fail.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_OperatingLineCells_OperatingLines_FromOperatingLineId') THEN
        RAISE NOTICE 'FK_OperatingLineCells_OperatingLines_FromOperatingLineId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""OperatingLineCells"" c
    LEFT JOIN ""OperatingLines"" p ON p.""Id"" = c.""FromOperatingLineId""
    WHERE c.""FromOperatingLineId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""OperatingLineCells""
        ADD CONSTRAINT ""FK_OperatingLineCells_OperatingLines_FromOperatingLineId""
        FOREIGN KEY (""FromOperatingLineId"") REFERENCES ""OperatingLines"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_OperatingLineCells_OperatingLines_FromOperatingLineId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""OperatingLineCells""
        ADD CONSTRAINT ""FK_OperatingLineCells_OperatingLines_FromOperatingLineId""
        FOREIGN KEY (""FromOperatingLineId"") REFERENCES ""OperatingLines"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_OperatingLineCells_OperatingLines_FromOperatingLineId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_OperatingLineCells_OperatingLines_ToOperatingLineId') THEN
        RAISE NOTICE 'FK_OperatingLineCells_OperatingLines_ToOperatingLineId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""OperatingLineCells"" c
    LEFT JOIN ""OperatingLines"" p ON p.""Id"" = c.""ToOperatingLineId""
    WHERE c.""ToOperatingLineId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""OperatingLineCells""
        ADD CONSTRAINT ""FK_OperatingLineCells_OperatingLines_ToOperatingLineId""
        FOREIGN KEY (""ToOperatingLineId"") REFERENCES ""OperatingLines"" (""Id"");
        RAISE NOTICE 'FK_OperatingLineCells_OperatingLines_ToOperatingLineId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""OperatingLineCells""
        ADD CONSTRAINT ""FK_OperatingLineCells_OperatingLines_ToOperatingLineId""
        FOREIGN KEY (""ToOperatingLineId"") REFERENCES ""OperatingLines"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_OperatingLineCells_OperatingLines_ToOperatingLineId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// ConflictReportEntries.BuildRunId to RelationshipBuildRuns.Id, cascading, so entries are deleted
// together with their build run. Orphans found here point at runs no longer present. Under NOT
// VALID they stay, and the check applies only when an entry is inserted or its BuildRunId changes.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId') THEN
        RAISE NOTICE 'FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""ConflictReportEntries"" c
    LEFT JOIN ""RelationshipBuildRuns"" p ON p.""Id"" = c.""BuildRunId""
    WHERE c.""BuildRunId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""ConflictReportEntries""
        ADD CONSTRAINT ""FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId""
        FOREIGN KEY (""BuildRunId"") REFERENCES ""RelationshipBuildRuns"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""ConflictReportEntries""
        ADD CONSTRAINT ""FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId""
        FOREIGN KEY (""BuildRunId"") REFERENCES ""RelationshipBuildRuns"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// RelationshipBuildSnapshots.BuildRunId to RelationshipBuildRuns.Id, cascading. It shares its
// parent and column name with ConflictReportEntries but carries its own table in the constraint
// name. Because the pg_constraint check matches on name alone, two blocks using one name would
// make the second one skip.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId') THEN
        RAISE NOTICE 'FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""RelationshipBuildSnapshots"" c
    LEFT JOIN ""RelationshipBuildRuns"" p ON p.""Id"" = c.""BuildRunId""
    WHERE c.""BuildRunId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""RelationshipBuildSnapshots""
        ADD CONSTRAINT ""FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId""
        FOREIGN KEY (""BuildRunId"") REFERENCES ""RelationshipBuildRuns"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""RelationshipBuildSnapshots""
        ADD CONSTRAINT ""FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId""
        FOREIGN KEY (""BuildRunId"") REFERENCES ""RelationshipBuildRuns"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// AnalysisCriteria.AnalysisSetId to AnalysisSets.Id, cascading. AnalysisSets is tied to Projects
// by a cascading HostProjectId constraint further down. Together with this one, that lets a
// project deletion reach analysis criteria through their set.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_AnalysisCriteria_AnalysisSets_AnalysisSetId') THEN
        RAISE NOTICE 'FK_AnalysisCriteria_AnalysisSets_AnalysisSetId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""AnalysisCriteria"" c
    LEFT JOIN ""AnalysisSets"" p ON p.""Id"" = c.""AnalysisSetId""
    WHERE c.""AnalysisSetId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""AnalysisCriteria""
        ADD CONSTRAINT ""FK_AnalysisCriteria_AnalysisSets_AnalysisSetId""
        FOREIGN KEY (""AnalysisSetId"") REFERENCES ""AnalysisSets"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_AnalysisCriteria_AnalysisSets_AnalysisSetId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""AnalysisCriteria""
        ADD CONSTRAINT ""FK_AnalysisCriteria_AnalysisSets_AnalysisSetId""
        FOREIGN KEY (""AnalysisSetId"") REFERENCES ""AnalysisSets"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_AnalysisCriteria_AnalysisSets_AnalysisSetId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// AnalysisErrors.FeatureId to AnalysisFeatures.Id, cascading. Cascading constraints from
// AnalysisErrors, EncumberanceResults, PlanningCalculationResults and PesEsCalculationResults all
// point at AnalysisFeatures through their FeatureId columns. Deleting an analysis feature deletes
// the rows in all four that reference it there.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_AnalysisErrors_AnalysisFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_AnalysisErrors_AnalysisFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""AnalysisErrors"" c
    LEFT JOIN ""AnalysisFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""AnalysisErrors""
        ADD CONSTRAINT ""FK_AnalysisErrors_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_AnalysisErrors_AnalysisFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""AnalysisErrors""
        ADD CONSTRAINT ""FK_AnalysisErrors_AnalysisFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""AnalysisFeatures"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_AnalysisErrors_AnalysisFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// AnalysisFeatures.AnalysisSetId to AnalysisSets.Id, cascading, so deleting an analysis set
// cascades into its features and from there into the result and error tables. AnalysisFeatures is
// the child here and the parent in several earlier blocks. The block order does not matter for
// that, because each constraint needs only its parent key to exist.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_AnalysisFeatures_AnalysisSets_AnalysisSetId') THEN
        RAISE NOTICE 'FK_AnalysisFeatures_AnalysisSets_AnalysisSetId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""AnalysisFeatures"" c
    LEFT JOIN ""AnalysisSets"" p ON p.""Id"" = c.""AnalysisSetId""
    WHERE c.""AnalysisSetId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""AnalysisFeatures""
        ADD CONSTRAINT ""FK_AnalysisFeatures_AnalysisSets_AnalysisSetId""
        FOREIGN KEY (""AnalysisSetId"") REFERENCES ""AnalysisSets"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_AnalysisFeatures_AnalysisSets_AnalysisSetId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""AnalysisFeatures""
        ADD CONSTRAINT ""FK_AnalysisFeatures_AnalysisSets_AnalysisSetId""
        FOREIGN KEY (""AnalysisSetId"") REFERENCES ""AnalysisSets"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_AnalysisFeatures_AnalysisSets_AnalysisSetId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// AnalysisFeatures.FeatureId to MapFeatures.Id with NO ACTION. While an analysis feature still
// references a map feature, a delete of that map feature fails, whether it is direct or cascaded
// from its layer. Removing the analysis feature first, for example through its analysis set,
// clears the reference.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_AnalysisFeatures_MapFeatures_FeatureId') THEN
        RAISE NOTICE 'FK_AnalysisFeatures_MapFeatures_FeatureId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""AnalysisFeatures"" c
    LEFT JOIN ""MapFeatures"" p ON p.""Id"" = c.""FeatureId""
    WHERE c.""FeatureId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""AnalysisFeatures""
        ADD CONSTRAINT ""FK_AnalysisFeatures_MapFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""MapFeatures"" (""Id"");
        RAISE NOTICE 'FK_AnalysisFeatures_MapFeatures_FeatureId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""AnalysisFeatures""
        ADD CONSTRAINT ""FK_AnalysisFeatures_MapFeatures_FeatureId""
        FOREIGN KEY (""FeatureId"") REFERENCES ""MapFeatures"" (""Id"") NOT VALID;
        RAISE WARNING 'FK_AnalysisFeatures_MapFeatures_FeatureId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// AnalysisSets.HostProjectId to Projects.Id, cascading. Choosing NOT VALID changes only the
// initial check of existing rows. The cascade on delete and the check on inserts and key updates
// work the same as for a validated constraint.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_AnalysisSets_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_AnalysisSets_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""AnalysisSets"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""AnalysisSets""
        ADD CONSTRAINT ""FK_AnalysisSets_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_AnalysisSets_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""AnalysisSets""
        ADD CONSTRAINT ""FK_AnalysisSets_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_AnalysisSets_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// BackgroundFiles.HostLayerId to MapLayers.Id, cascading, so background file rows are deleted with
// their layer and, through the MapLayers cascade from Projects, with the project. The RAISE
// messages report the outcome and count to the client and server log. They do not change the
// result, and a warning here does not undo the constraint just added.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_BackgroundFiles_MapLayers_HostLayerId') THEN
        RAISE NOTICE 'FK_BackgroundFiles_MapLayers_HostLayerId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""BackgroundFiles"" c
    LEFT JOIN ""MapLayers"" p ON p.""Id"" = c.""HostLayerId""
    WHERE c.""HostLayerId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""BackgroundFiles""
        ADD CONSTRAINT ""FK_BackgroundFiles_MapLayers_HostLayerId""
        FOREIGN KEY (""HostLayerId"") REFERENCES ""MapLayers"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_BackgroundFiles_MapLayers_HostLayerId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""BackgroundFiles""
        ADD CONSTRAINT ""FK_BackgroundFiles_MapLayers_HostLayerId""
        FOREIGN KEY (""HostLayerId"") REFERENCES ""MapLayers"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_BackgroundFiles_MapLayers_HostLayerId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");

// CommandHistory.HostProjectId to Projects.Id, cascading, the last block in Up. It closes the loop
// with Projects.LastCommandId. Deleting a project removes its command rows by cascade, and the NO
// ACTION checks on LastCommandId and PreviousCommandId then apply to any references to those
// commands that remain.
migrationBuilder.Sql(@"
DO $$
DECLARE
    orphan_count BIGINT;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_CommandHistory_Projects_HostProjectId') THEN
        RAISE NOTICE 'FK_CommandHistory_Projects_HostProjectId already exists, skipping.';
        RETURN;
    END IF;

    SELECT COUNT(*) INTO orphan_count
    FROM ""CommandHistory"" c
    LEFT JOIN ""Projects"" p ON p.""Id"" = c.""HostProjectId""
    WHERE c.""HostProjectId"" IS NOT NULL AND p.""Id"" IS NULL;

    IF orphan_count = 0 THEN
        ALTER TABLE ""CommandHistory""
        ADD CONSTRAINT ""FK_CommandHistory_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE;
        RAISE NOTICE 'FK_CommandHistory_Projects_HostProjectId added (validated, 0 orphans).';
    ELSE
        ALTER TABLE ""CommandHistory""
        ADD CONSTRAINT ""FK_CommandHistory_Projects_HostProjectId""
        FOREIGN KEY (""HostProjectId"") REFERENCES ""Projects"" (""Id"") ON DELETE CASCADE NOT VALID;
        RAISE WARNING 'FK_CommandHistory_Projects_HostProjectId added NOT VALID (% orphan row(s) require cleanup).', orphan_count;
    END IF;
END $$;
");
    }
}
