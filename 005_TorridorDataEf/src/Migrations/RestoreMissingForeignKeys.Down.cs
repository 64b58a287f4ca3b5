/*
 * Drops a fixed list of foreign key constraints by name, using one raw SQL statement per
 * constraint. The tables cover users, projects, map layers and features, sited explosives,
 * calculation results, operating lines and analysis sets. EF Core runs Down when the database is
 * migrated back below this migration, and it executes each Sql call as its own operation in the
 * order listed. Every statement uses IF EXISTS, so a constraint that is not present is skipped and
 * the rollback does not fail. Only the constraints are removed; columns, indexes and rows are left
 * as they are.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    /// <inheritdoc />
    public partial class RestoreMissingForeignKeys : Migration
    {
        /// <summary>
        /// Works only from constraint names, so it needs no column or model information. The names
        /// follow EF Core's FK_{dependent table}_{principal table}_{column} pattern. For example,
        /// FK_Users_Customers_CustomerId is the constraint on Users.CustomerId that points at
        /// Customers.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The names are double-quoted, so they are matched case-sensitively and must equal the
            // stored constraint name character for character. Because of IF EXISTS, a name that
            // differs drops nothing and raises no error.
            migrationBuilder.Sql("ALTER TABLE \"Users\" DROP CONSTRAINT IF EXISTS \"FK_Users_Customers_CustomerId\";");
            migrationBuilder.Sql("ALTER TABLE \"Logins\" DROP CONSTRAINT IF EXISTS \"FK_Logins_Users_UserAccountId\";");
            // Self-reference: PreviousCommandId points at another CommandHistory row, chaining
            // commands together. Once this is dropped, a row can keep pointing at a predecessor
            // that has been deleted.
            migrationBuilder.Sql("ALTER TABLE \"CommandHistory\" DROP CONSTRAINT IF EXISTS \"FK_CommandHistory_CommandHistory_PreviousCommandId\";");
            migrationBuilder.Sql("ALTER TABLE \"Projects\" DROP CONSTRAINT IF EXISTS \"FK_Projects_BaseMaps_BasemapId\";");
            // Projects points at CommandHistory here, and CommandHistory points back at Projects
            // in the final statement. Dropping a foreign key never depends on another foreign key,
            // so the two can run in either order.
            migrationBuilder.Sql("ALTER TABLE \"Projects\" DROP CONSTRAINT IF EXISTS \"FK_Projects_CommandHistory_LastCommandId\";");
            migrationBuilder.Sql("ALTER TABLE \"Decorations\" DROP CONSTRAINT IF EXISTS \"FK_Decorations_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"Drawings\" DROP CONSTRAINT IF EXISTS \"FK_Drawings_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"MapLayers\" DROP CONSTRAINT IF EXISTS \"FK_MapLayers_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectAccessRequests\" DROP CONSTRAINT IF EXISTS \"FK_ProjectAccessRequests_Projects_ProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectAccessRequests\" DROP CONSTRAINT IF EXISTS \"FK_ProjectAccessRequests_Users_UserId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectAttributes\" DROP CONSTRAINT IF EXISTS \"FK_ProjectAttributes_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectCriteria\" DROP CONSTRAINT IF EXISTS \"FK_ProjectCriteria_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectUsers\" DROP CONSTRAINT IF EXISTS \"FK_ProjectUsers_Projects_ProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"ProjectUsers\" DROP CONSTRAINT IF EXISTS \"FK_ProjectUsers_Users_UserId\";");
            // MapFeatures holds two keys, one to its layer and one to its project. Each is dropped
            // separately, because each constraint is named after its own column.
            migrationBuilder.Sql("ALTER TABLE \"MapFeatures\" DROP CONSTRAINT IF EXISTS \"FK_MapFeatures_MapLayers_LayerId\";");
            migrationBuilder.Sql("ALTER TABLE \"MapFeatures\" DROP CONSTRAINT IF EXISTS \"FK_MapFeatures_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureAttributes\" DROP CONSTRAINT IF EXISTS \"FK_FeatureAttributes_MapFeatures_HostFeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureCats\" DROP CONSTRAINT IF EXISTS \"FK_FeatureCats_MapFeatures_HostFeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureFaces\" DROP CONSTRAINT IF EXISTS \"FK_FeatureFaces_MapFeatures_ParentFeatureId\";");
            // FeatureRelationships references MapFeatures twice, through EsId and PesId. The
            // column suffix is the only thing that tells the two constraint names apart.
            migrationBuilder.Sql("ALTER TABLE \"FeatureRelationships\" DROP CONSTRAINT IF EXISTS \"FK_FeatureRelationships_MapFeatures_EsId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureRelationships\" DROP CONSTRAINT IF EXISTS \"FK_FeatureRelationships_MapFeatures_PesId\";");
            migrationBuilder.Sql("ALTER TABLE \"SitedExplosives\" DROP CONSTRAINT IF EXISTS \"FK_SitedExplosives_MapFeatures_PesId\";");
            // EncumberanceResults carries three keys: one to AnalysisFeatures, and two to
            // FeatureFaces through EsFaceId and PesFaceId.
            migrationBuilder.Sql("ALTER TABLE \"EncumberanceResults\" DROP CONSTRAINT IF EXISTS \"FK_EncumberanceResults_AnalysisFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"EncumberanceResults\" DROP CONSTRAINT IF EXISTS \"FK_EncumberanceResults_FeatureFaces_EsFaceId\";");
            migrationBuilder.Sql("ALTER TABLE \"EncumberanceResults\" DROP CONSTRAINT IF EXISTS \"FK_EncumberanceResults_FeatureFaces_PesFaceId\";");
            migrationBuilder.Sql("ALTER TABLE \"ExplosiveAttributes\" DROP CONSTRAINT IF EXISTS \"FK_ExplosiveAttributes_SitedExplosives_HostExposiveId\";");
            migrationBuilder.Sql("ALTER TABLE \"PlanningCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PlanningCalculationResults_AnalysisFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"PlanningCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PlanningCalculationResults_FeatureFaces_PesFaceId\";");
            migrationBuilder.Sql("ALTER TABLE \"PlanningCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PlanningCalculationResults_SitedExplosives_SitedExplosiveId\";");
            migrationBuilder.Sql("ALTER TABLE \"PlanningCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PlanningCalculationResults_SitedExplosives_SitedHzdId\";");
            // PesEsCalculationResults has five keys, including two separate ones to
            // AnalysisFeatures through AnalysisFeatureId and FeatureId. With all five gone, a
            // result row can outlive any of the rows it refers to.
            migrationBuilder.Sql("ALTER TABLE \"PesEsCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PesEsCalculationResults_AnalysisFeatures_AnalysisFeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"PesEsCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PesEsCalculationResults_AnalysisFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"PesEsCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PesEsCalculationResults_EncumberanceResults_EncumberanceiD\";");
            migrationBuilder.Sql("ALTER TABLE \"PesEsCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PesEsCalculationResults_SitedExplosives_SitedExplosiveId\";");
            migrationBuilder.Sql("ALTER TABLE \"PesEsCalculationResults\" DROP CONSTRAINT IF EXISTS \"FK_PesEsCalculationResults_SitedExplosives_SitedHzdId\";");
            migrationBuilder.Sql("ALTER TABLE \"TodoItems\" DROP CONSTRAINT IF EXISTS \"FK_TodoItems_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"OperatingLines\" DROP CONSTRAINT IF EXISTS \"FK_OperatingLines_Projects_ProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"RelationshipBuildRuns\" DROP CONSTRAINT IF EXISTS \"FK_RelationshipBuildRuns_Projects_ProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureOperatingLines\" DROP CONSTRAINT IF EXISTS \"FK_FeatureOperatingLines_MapFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"FeatureOperatingLines\" DROP CONSTRAINT IF EXISTS \"FK_FeatureOperatingLines_OperatingLines_OperatingLineId\";");
            // OperatingLineCells links two operating lines, through FromOperatingLineId and
            // ToOperatingLineId. Each side is its own constraint.
            migrationBuilder.Sql("ALTER TABLE \"OperatingLineCells\" DROP CONSTRAINT IF EXISTS \"FK_OperatingLineCells_OperatingLines_FromOperatingLineId\";");
            migrationBuilder.Sql("ALTER TABLE \"OperatingLineCells\" DROP CONSTRAINT IF EXISTS \"FK_OperatingLineCells_OperatingLines_ToOperatingLineId\";");
            migrationBuilder.Sql("ALTER TABLE \"ConflictReportEntries\" DROP CONSTRAINT IF EXISTS \"FK_ConflictReportEntries_RelationshipBuildRuns_BuildRunId\";");
            migrationBuilder.Sql("ALTER TABLE \"RelationshipBuildSnapshots\" DROP CONSTRAINT IF EXISTS \"FK_RelationshipBuildSnapshots_RelationshipBuildRuns_BuildRunId\";");
            migrationBuilder.Sql("ALTER TABLE \"AnalysisCriteria\" DROP CONSTRAINT IF EXISTS \"FK_AnalysisCriteria_AnalysisSets_AnalysisSetId\";");
            migrationBuilder.Sql("ALTER TABLE \"AnalysisErrors\" DROP CONSTRAINT IF EXISTS \"FK_AnalysisErrors_AnalysisFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"AnalysisFeatures\" DROP CONSTRAINT IF EXISTS \"FK_AnalysisFeatures_AnalysisSets_AnalysisSetId\";");
            migrationBuilder.Sql("ALTER TABLE \"AnalysisFeatures\" DROP CONSTRAINT IF EXISTS \"FK_AnalysisFeatures_MapFeatures_FeatureId\";");
            migrationBuilder.Sql("ALTER TABLE \"AnalysisSets\" DROP CONSTRAINT IF EXISTS \"FK_AnalysisSets_Projects_HostProjectId\";");
            migrationBuilder.Sql("ALTER TABLE \"BackgroundFiles\" DROP CONSTRAINT IF EXISTS \"FK_BackgroundFiles_MapLayers_HostLayerId\";");
            // Last of the list. After Down finishes, none of these relationships is enforced by
            // the database, and any ON DELETE action the constraints carried no longer applies.
            migrationBuilder.Sql("ALTER TABLE \"CommandHistory\" DROP CONSTRAINT IF EXISTS \"FK_CommandHistory_Projects_HostProjectId\";");
        }
    }
}
