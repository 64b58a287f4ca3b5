/*
 * Reads and writes stored analysis results for a project or a set of features: encumberance
 * results, PesEs and planning calculations, and analysis errors. The two read methods build one
 * deferred query per requested result type through GetResults and GetErrorResults, and use empty
 * queries for types that were not requested. The Apply methods write user edits back row by row
 * with raw SQL limited to the project, and add up the affected row counts. The Clear methods first
 * take an exclusive PostgreSQL advisory lock on the project through LockProjectResults, then
 * delete rows from four result tables and set feature analysis timestamps to null.
 */
using AutoMapper;
using Torridor.Business.DTO.Features;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.Analysis;
using Microsoft.Extensions.Options;
using System.Data.Common;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Repo supplies the queries and raw SQL execution, Mapper turns entity queries into DTO
    /// queries, and AnalysisOptions is read on every call so a change to UseWkt applies without a
    /// restart.
    /// </summary>
    public class AnalysisResultsService
        (ITorridorRepository Repo, IMapper Mapper, IOptionsMonitor<AnalysisOptions> AnalysisOptions) :
        IAnalysisResultsService
    {

        /// <summary>
        /// The filter is applied to the entity query before ProjectTo, so the mapping becomes part
        /// of the same query and nothing runs until the caller enumerates the result.
        /// </summary>
        private IQueryable<tDto> GetResults<tEntity,tDto>(System.Linq.Expressions.Expression<Func<tEntity,bool>> filter) where tEntity : class =>
            Mapper.ProjectTo<tDto>(Repo.Get<tEntity>().Where(filter));

        /// <summary>
        /// Error rows are projected by hand instead of through Mapper because EsName comes from a
        /// separate MapFeature lookup rather than from a navigation property.
        /// </summary>
        private IQueryable<AnalysisErrorInfo> GetErrorResults(System.Linq.Expressions.Expression<Func<Torridor.Business.DomainEntities.Analysis.AnalysisError, bool>> filter)
        {
            // This is only a query definition; it is used inside the Select as a correlated
            // subquery and is not loaded here.
            var features = Repo.Get<MapFeature>();
            return Repo.Get<AnalysisError>()
                .Where(filter)
                .Select(e => new AnalysisErrorInfo
                {
                    Id = e.Id,
                    PesId = e.PesId,
                    PesName = e.Feature.Feature.Name,
                    EsId = e.EsId,
                    AffectedEsIds = e.AffectedEsIds,
                    EsName = features.Where(f => f.Id == e.EsId).Select(f => f.Name).FirstOrDefault()!,
                    Error = e.Message,
                    Criteria = e.Criteria,
                    Checked = e.Checked,
                    Occurrences = e.Occurrences
                });
        }

        /// <summary>
        /// Each flag test gives zero when the flag is missing, and that type then gets an empty
        /// in-memory query, so callers always receive all four collections. The collections stay
        /// deferred, so they run when the caller enumerates them.
        /// </summary>
        public Task<AnalysisResults> GetResultsForFeatures(AnalysisResultTypes ResultTypes, IEnumerable<Guid> FeatureIds)
        {
            var encumberanceInfos = (ResultTypes & AnalysisResultTypes.Spatial) <= 0 ? Enumerable.Empty<EncumberanceInfo>().AsQueryable()
                : GetResults<EncumberanceResult, EncumberanceInfo>(e => FeatureIds.Contains(e.PesId));

            var calculationInfos = (ResultTypes & AnalysisResultTypes.PesEs) <= 0 ? Enumerable.Empty<CalculationInfo>().AsQueryable()
                : GetResults<PesEsCalculationResult, CalculationInfo>(e => FeatureIds.Contains(e.PesId));

            var planningInfos = (ResultTypes & AnalysisResultTypes.Planning) <= 0 ? Enumerable.Empty<CalculationInfo>().AsQueryable()
                : GetResults<PlanningCalculationResult, CalculationInfo>(e => FeatureIds.Contains(e.PesId));

            var errors = (ResultTypes & AnalysisResultTypes.Errors) <= 0 ? Enumerable.Empty<AnalysisErrorInfo>().AsQueryable()
                : GetErrorResults(e => FeatureIds.Contains(e.PesId));
            
            // The cast to DateTime? makes Max return null when no rows match rather than throw.
            // For example, features with no encumberance rows give LastSpatialAnalysisAt = null.
            // Unlike the collections, this Max runs immediately.
            var lastAnalysisAt = (ResultTypes & AnalysisResultTypes.Spatial) <= 0 ? null
                : Repo.Get<EncumberanceResult>().Where(e => FeatureIds.Contains(e.PesId)).Select(e => (DateTime?)e.AnalysisTimestamp).Max();
                
            // All the work above is synchronous, so the result is wrapped in a completed task.
            return Task.FromResult(new AnalysisResults
            {
                PesEsCalculationResults = calculationInfos,
                PlanningCalculationResults = planningInfos,
                AnalysisErrors = errors,
                Encumberances = encumberanceInfos,
                LastSpatialAnalysisAt = lastAnalysisAt
            });
        }

        /// <summary>
        /// Same as GetResultsForFeatures, but each query filters on the result row's ProjectId
        /// instead of its PesId.
        /// </summary>
        public Task<AnalysisResults> GetResultsForProject(AnalysisResultTypes ResultTypes, Guid HostProjectId)
        {
            var encumberanceInfos = (ResultTypes & AnalysisResultTypes.Spatial) <= 0 ? Enumerable.Empty<EncumberanceInfo>().AsQueryable()
                : GetResults<EncumberanceResult, EncumberanceInfo>(e => e.ProjectId == HostProjectId);

            var calculationInfos = (ResultTypes & AnalysisResultTypes.PesEs) <= 0 ? Enumerable.Empty<CalculationInfo>().AsQueryable()
                : GetResults<PesEsCalculationResult, CalculationInfo>(e => e.ProjectId == HostProjectId);

            var planningInfos = (ResultTypes & AnalysisResultTypes.Planning) <= 0 ? Enumerable.Empty<CalculationInfo>().AsQueryable()
                : GetResults<PlanningCalculationResult, CalculationInfo>(e => e.ProjectId == HostProjectId);

            var errors = (ResultTypes & AnalysisResultTypes.Errors) <= 0 ? Enumerable.Empty<AnalysisErrorInfo>().AsQueryable()
                : GetErrorResults(e => e.ProjectId == HostProjectId);

            var lastAnalysisAt = (ResultTypes & AnalysisResultTypes.Spatial) <= 0 ? null
                : Repo.Get<EncumberanceResult>().Where(e => e.ProjectId == HostProjectId).Select(e => (DateTime?)e.AnalysisTimestamp).Max();
                
            return Task.FromResult(new AnalysisResults
            {
                PesEsCalculationResults = calculationInfos,
                PlanningCalculationResults = planningInfos,
                AnalysisErrors = errors,
                Encumberances = encumberanceInfos,
                LastSpatialAnalysisAt = lastAnalysisAt
            });
        }

        /// <summary>
        /// A null results list returns 0. Each item runs its own update, and the ProjectId
        /// condition makes an Id from another project match no row and add 0 to the count.
        /// </summary>
        public async Task<int> ApplyEncumberanceResults(IEnumerable<EncumberanceInfo> results, Guid projectId)
        {
            int Count = 0;
            if (results != null)
            {
                foreach (var result in results)
                    Count += await Repo.ExecuteSql("update \"EncumberanceResults\" set \"Selected\" = {0} where \"Id\" = {1} and \"ProjectId\" = {2}", result.Selected, result.Id, projectId);
            }
            return Count;
        }

        /// <summary>
        /// Same pattern as ApplyEncumberanceResults, but it writes only the Checked flag of each
        /// error row.
        /// </summary>
        public async Task<int> ApplyErrorResults(IEnumerable<AnalysisErrorInfo> results, Guid projectId)
        {
            int Count = 0;
            if (results != null)
            {
                foreach (var result in results)
                    Count += await Repo.ExecuteSql("update \"AnalysisErrors\" set \"Checked\" = {0} where \"Id\" = {1} and \"ProjectId\" = {2}", result.Checked, result.Id, projectId);
            }
            return Count;
        }

        /// <summary>
        /// The table name is checked only when results is not null, so a null list returns 0 even
        /// with an unsupported name.
        /// </summary>
        public async Task<int> ApplyCalculationResults(IEnumerable<CalculationInfo> results, string tableName, Guid projectId)
        {
            int Count = 0;

            if (results != null)
            {
                // The table name is spliced into the SQL text instead of passed as a parameter, so
                // only these two names are accepted.
                if (tableName != "PesEsCalculationResults" && tableName != "PlanningCalculationResults")
                    throw new ArgumentException("Unsupported calculation results table: " + tableName, nameof(tableName));

                // The positional parameters follow the argument order of the ExecuteSql call
                // below: @p0 is Id, @p1 through @p4 are Selected and the dimension fields, @p5 is
                // the dimension line, @p6 is the arc shape, and @p7 is projectId.
                var UpdateCommand = "update \"[TABLE]\" set \r\n                    \"Selected\" = @p1, \r\n                    \"DimensionLinePosition\" = @p2, \r\n                    \"DimensionText\" = @p3, \r\n                    \"DimensionTextPosition\" = @p4, \r\n                    \"DimensionLine\" = [GEOMETRY_D],\r\n                    \"Shape\" = [GEOMETRY_A]\r\n                where \"Id\" = @p0 and \"ProjectId\" = @p7"
                    .Replace("[TABLE]", tableName);

                Func<string, object?> spatialReader;
                // The two shape strings arrive either as WKT text, which is passed through
                // unchanged, or as base64 WKB, which is decoded to bytes. The SQL function and the
                // reader must change together. Both functions build the geometry with SRID 0.
                if (AnalysisOptions.CurrentValue.UseWkt)
                {
                    UpdateCommand = UpdateCommand.Replace("[GEOMETRY_D]", "ST_GeomFromText(@p5, 0)");
                    UpdateCommand = UpdateCommand.Replace("[GEOMETRY_A]", "ST_GeomFromText(@p6, 0)");
                    spatialReader = (string val) => val;
                }
                else
                {
                    UpdateCommand = UpdateCommand.Replace("[GEOMETRY_D]", "ST_GeomFromWKB(@p5, 0)");
                    UpdateCommand = UpdateCommand.Replace("[GEOMETRY_A]", "ST_GeomFromWKB(@p6, 0)");
                    // A null shape stays null instead of reaching Convert.FromBase64String.
                    spatialReader = (string? val) => val == null ? null : Convert.FromBase64String(val);
                }

                foreach (var result in results)
                {
                    // In WKB mode an invalid base64 string throws here, before this item's update
                    // runs; rows already updated for earlier items stay updated.
                    var dimLine = spatialReader(result.DimensionLineShape);
                    var arc = spatialReader(result.ArcShape);
                    Count += await Repo.ExecuteSql(
                        UpdateCommand, result.Id, result.Selected, result.DimensionLinePosition, result.DimensionText, result.DimensionTextPosition, dimLine!, arc!, projectId);
                }
            }
            return Count;
        }

        // Shared and exclusive transaction-scoped advisory locks on the same project key.
        public const string ProjectResultsLockShared =
            "select pg_advisory_xact_lock_shared(408, hashtext({0}::text))";

        /// <summary>
        /// Both locks use the same two-part key, so this exclusive lock waits for any holder of the
        /// shared lock on the same project, and the reverse.
        /// </summary>
        private const string ProjectResultsLockExclusive =
            "select pg_advisory_xact_lock(408, hashtext({0}::text))";

        /// <summary>
        /// Used as the command timeout, in seconds, for the lock request and for every delete and
        /// update in the Clear methods.
        /// </summary>
        private const int ClearTimeoutSeconds = 300;

        /// <summary>
        /// Takes the exclusive project-results lock, waiting at most a minute. If the lock cannot be
        /// acquired in time, a conflict is reported to the caller.
        /// </summary>
        private async Task LockProjectResults(Guid HostProjectId)
        {
            // A local setting lasts only until the current transaction ends. It limits how long
            // the lock request waits, separately from the 300-second command timeout.
            await Repo.ExecuteSql("set local lock_timeout = '60s'");
            try
            {
                await Repo.ExecuteSqlWithTimeout(ProjectResultsLockExclusive, ClearTimeoutSeconds, HostProjectId);
            }
            catch (DbException ex) when (ex.SqlState == "55P03") // lock_not_available
            {
                throw new Torridor.Business.Exceptions.TorridorConflictException(
                    "Analysis is running for this project. Try clearing its results again when it finishes.");
            }

            // Restoring the default after the lock is held keeps the 60-second lock wait from
            // applying to the deletes and updates that follow.
            await Repo.ExecuteSql("set local lock_timeout to default");
        }

        /// <summary>
        /// Removes analysis results for the whole project and resets its features' timestamps. Holds
        /// the project-results lock and uses a long command timeout.
        /// </summary>
        public async Task<int> ClearProjectResults(Guid HostProjectId)
        {
            int Count = 0;
            // The lock must be taken before the deletes, so results are not removed while another
            // holder of the project key is working on them.
            await LockProjectResults(HostProjectId);

            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PlanningCalculationResults\" where \"ProjectId\" = @p0", ClearTimeoutSeconds, HostProjectId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PesEsCalculationResults\" where \"ProjectId\" = @p0", ClearTimeoutSeconds, HostProjectId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"EncumberanceResults\" where \"ProjectId\" = @p0", ClearTimeoutSeconds, HostProjectId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"AnalysisErrors\" where \"ProjectId\" = @p0", ClearTimeoutSeconds, HostProjectId);
            
            // The timestamp reset is not added to Count, so the return value counts only deleted
            // result rows.
            await Repo.ExecuteSqlWithTimeout("update \"MapFeatures\" set \"AnalysisTimestamp\" = null where \"HostProjectId\" = @p0", ClearTimeoutSeconds, HostProjectId);

            return Count;
        }

        /// <summary>
        /// Removes the analysis results belonging to the given features and resets those features'
        /// timestamps. Holds the same project-results lock as ClearProjectResults.
        /// </summary>
        public async Task<int> ClearFeatureResults(IEnumerable<Guid> FeatureIds, Guid HostProjectId)
        {
            int Count = 0;
            // The ids are materialized once so a single array can be passed as one parameter to
            // each ANY condition.
            var featureIdArray = FeatureIds.ToArray();
            // HostProjectId serves only as the lock key here; the deletes below filter on PesId
            // and ignore ProjectId.
            await LockProjectResults(HostProjectId);

            // An empty id array matches no rows, so every delete returns 0 and no timestamp
            // changes, but the lock is still taken.
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PlanningCalculationResults\" where \"PesId\" = ANY({0})", ClearTimeoutSeconds, featureIdArray);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PesEsCalculationResults\" where \"PesId\" = ANY({0})", ClearTimeoutSeconds, featureIdArray);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"EncumberanceResults\" where \"PesId\" = ANY({0})", ClearTimeoutSeconds, featureIdArray);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"AnalysisErrors\" where \"PesId\" = ANY({0})", ClearTimeoutSeconds, featureIdArray);
            
            await Repo.ExecuteSqlWithTimeout("update \"MapFeatures\" set \"AnalysisTimestamp\" = null where \"Id\" = ANY({0})", ClearTimeoutSeconds, featureIdArray);

            return Count;
        }

        /// <summary>
        /// Removes all analysis results for a single feature and resets its timestamp. Holds the
        /// project-results lock.
        /// </summary>
        public async Task<int> ClearSingleFeatureResults(Guid FeatureId, Guid HostProjectId)
        {
            int Count = 0;
            await LockProjectResults(HostProjectId);

            // Same steps as ClearFeatureResults for a single id, compared with plain equality
            // instead of ANY.
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PlanningCalculationResults\" where \"PesId\" = {0}", ClearTimeoutSeconds, FeatureId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"PesEsCalculationResults\" where \"PesId\" = {0}", ClearTimeoutSeconds, FeatureId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"EncumberanceResults\" where \"PesId\" = {0}", ClearTimeoutSeconds, FeatureId);
            Count += await Repo.ExecuteSqlWithTimeout("delete from \"AnalysisErrors\" where \"PesId\" = {0}", ClearTimeoutSeconds, FeatureId);

            await Repo.ExecuteSqlWithTimeout("update \"MapFeatures\" set \"AnalysisTimestamp\" = null where \"Id\" = {0}", ClearTimeoutSeconds, FeatureId);

            return Count;
        }

    }
}
