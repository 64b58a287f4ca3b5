using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.Facilities;

namespace Torridor.Business.Services
{
    /// <summary>
    /// "Analysis weather" bookkeeping. Each MapFeature carries
    /// AnalysisEditTimestamp, advanced whenever a change set could alter a
    /// PlacementAnalysisSet the feature applies to — either the feature or one
    /// of its feature relationships changed.
    ///
    /// Analyses are not rebuilt here; a cached set whose stamp no longer
    /// matches is simply not rendered.
    ///
    /// DESIGN RULE: anything listed as a PlacementAnalysisSet input must bump the
    /// stamp when it changes.
    /// </summary>
    public static class AnalysisEditStamp
    {
        /// <summary>
        /// The HostProjectId condition limits the update to features of the given project, so ids
        /// from another project are never stamped.
        /// </summary>
        private const string StampAnalysisSql =
            "UPDATE \"MapFeatures\" SET \"AnalysisEditTimestamp\" = {0} "
            + "WHERE \"Id\" = ANY({1}) AND \"HostProjectId\" = {2}";

        private const string StampEditAndAnalysisSql =
            "UPDATE \"MapFeatures\" SET \"EditTimestamp\" = {0}, \"AnalysisEditTimestamp\" = {0} "
            + "WHERE \"Id\" = ANY({1}) AND \"HostProjectId\" = {2}";

        private const string StampWholeProjectSql =
            "UPDATE \"MapFeatures\" SET \"EditTimestamp\" = {0}, \"AnalysisEditTimestamp\" = {0} "
            + "WHERE \"HostProjectId\" = {1}";

        /// <summary>
        /// Stamps the given features of the project with the given time.
        /// Caller supplies now. Use when a save changed analysis-relevant state
        /// so the clients stop rendering those cached analyses.
        /// </summary>
        public static async Task StampFeatures(
            this ITorridorRepository repo,
            Guid projectId,
            IEnumerable<Guid> featureIds,
            DateTime now,
            bool alsoEditTimestamp)
        {
            // Duplicates are removed before building the array; an empty list returns early so no
            // UPDATE runs with an empty ANY() set.
            Guid[] ids = featureIds.Distinct().ToArray();
            if (ids.Length == 0)
            {
                return;
            }

            // The analysis stamp is always written; EditTimestamp is added only when the caller
            // asks, so analysis-only changes leave the ordinary edit time untouched.
            string sql = alsoEditTimestamp ? StampEditAndAnalysisSql : StampAnalysisSql;

            await repo.ExecuteSql(sql, now, ids, projectId);
        }

        /// <summary>
        /// Stamps every feature in the project. Caller supplies now.
        /// </summary>
        public static async Task StampWholeProject(
            this ITorridorRepository repo,
            Guid projectId,
            DateTime now)
        {
            // Advances both timestamps on every feature of the project, for changes that can
            // affect any analysis in it.
            await repo.ExecuteSql(StampWholeProjectSql, now, projectId);
        }
    }
}
