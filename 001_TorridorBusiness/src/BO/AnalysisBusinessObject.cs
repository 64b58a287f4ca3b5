using Torridor.Business.Analysis;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Services.Auth;
using Microsoft.Extensions.Options;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Criteria;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Business.Services.Analysis;
using AutoMapper;
using System.Linq.Expressions;
using System.Data.Common;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Common.Extensions;
using System.Text;
using System.Net;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DomainEntities;
using Microsoft.Extensions.DependencyInjection;

namespace Torridor.Business.BO;

/// <summary>
/// Coordinates analysis runs: authorizing, queuing, cancelling, storing and clearing results, and
/// reporting progress to clients.
/// </summary>
public class AnalysisBusinessObject : IAnalysisBusinessObject
{
    private const int MaxClearDeadlockRetries = 3;
    private const int DeadlockRetryDelayMs = 100;

    private IAnalysisResultsService AnalysisResultsService;
    private IOptionsMonitor<AnalysisOptions> AnalysisConfigOptions;
    private IServiceProvider ServiceProvider;
    private IAuthService AuthService;
    private ITorridorRepository Repo;
    private IMapper Mapper;
    private INotificationService NotificationService;


    public AnalysisBusinessObject(
        IAnalysisResultsService AnalysisResultsService,
        IOptionsMonitor<AnalysisOptions> AnalysisOptions,
        IServiceProvider ServiceProvider,
        IAuthService AuthService,
        ITorridorRepository Repo,
        IMapper Mapper,
        INotificationService NotificationService)
    {
        this.AnalysisResultsService = AnalysisResultsService;
        this.AnalysisConfigOptions = AnalysisOptions;
        this.ServiceProvider = ServiceProvider;
        this.AuthService = AuthService;
        this.Repo = Repo;
        this.Mapper = Mapper;
        this.NotificationService = NotificationService;
    }


    /// <summary>
    /// Cancel analysis for the project
    /// </summary>
    /// <param name="BatchId"></param>
    /// <returns></returns>
    public Task<AnalysisProgress> Cancel(int BatchId)
    {
        //do we have the queue active?
        AnalysisQueue AnalysisQueue = ServiceProvider.GetService<AnalysisQueue>()!;
        Console.WriteLine("Clearing, Analysis Active: " + AnalysisQueue.ActiveBatches.Count);
        // A batch that is not in the active queue gives a null result instead of an error.
        AnalysisProgress? progress = AnalysisQueue.GetAnalysis(BatchId);
        if (progress == null) {
            return Task.FromResult<AnalysisProgress>(null!);
        }
        //this is a write event since the project is in the pending, running, or canceling state
        AuthService.AuthorizeProjectWriter(progress.ProjectId);
        //set cancel flag on queue
        progress.Status = AnalysisSet.AnalysisStatus.Canceling;
        return Task.FromResult<AnalysisProgress>(progress);
    }

    /// <summary>
    /// Authorize a project analysis request for specific features
    /// </summary>
    /// <param name="analysisParams"></param>
    /// <returns></returns>
    ProjectUser AuthorizeAnalysisRequest(AnalysisParams analysisParams)
    {
        // Spatial-only runs need write access; full runs need only read access, at feature level
        // when features are named and at project level when they are not.
        if (analysisParams.SpatialOnly) {
            if (analysisParams.FeatureIds != null) {
                return AuthService.AuthorizeFeatureWrites(analysisParams.ProjectId, analysisParams.FeatureIds);
            } else {
                return AuthService.AuthorizeProjectWriter(analysisParams.ProjectId);
            }
        } else {
            if (analysisParams.FeatureIds != null) {
                return AuthService.AuthorizeFeatureReads(analysisParams.ProjectId, analysisParams.FeatureIds);
            } else {
                return AuthService.AuthorizeProjectReader(analysisParams.ProjectId);
            }
        }
    }

    /// <summary>
    /// Submit a project analysis request for specific features.
    /// </summary>
    /// <param name="analysisParams">FeatureIds and Criteria are optional. If no FeatureIds are given, then the entire project
    /// can be analyzed if the user is a writer.
    /// 
    /// If no Criteria is given, i.e. passed as an empty list, then the project criteria will be checked to make
    /// sure that the user assigned criteria are allowable is present.</param>
    /// <returns></returns>
    public async Task<AnalysisProgress> Analyze(AnalysisParams analysisParams)
    {
        //see if we can do this analysis
        ProjectUser authProject = AuthorizeAnalysisRequest(analysisParams);
        //if they didn't specify features, then we'll use all of them. We need to
        //write the analysis state anyway.
        if (analysisParams.FeatureIds == null)
        {
            // Only facility-shape features that hold explosives are analyzed; an empty list here
            // still gets past the criteria check.
            analysisParams.FeatureIds = Repo.Get<MapFeature>()
                .Where(f => f.HostProjectId == authProject.ProjectId && f.Layer.LayerType == MapLayerType.FacilityShapes)
                .Where(f => f.Explosives.Any())
                .Select(f => f.Id)
                .ToList();
        }
        //now check the criteria. Criteria is optional. If no criteria is given, then the project criteria will be used.
        //You MUST assign the project criteria to the project before you can analyze the project.
        List<string> projectCriteria = Repo.Get<ProjectCriteria>()
            .Where(c => c.HostProjectId == authProject.ProjectId)
            .Select(c => c.Criteria)
            .ToList();
        if (analysisParams.Criteria == null || analysisParams.Criteria.Count == 0) {
            analysisParams.Criteria = projectCriteria;
        } else {
            //remove any duplicates
            analysisParams.Criteria = analysisParams.Criteria.Distinct().ToList();
            //they specified at least one criteria, so we need to validate that they are authorized to use them
            //all of the criteria in the analysis need to be in the project criteria. Otherwise, they are not authorized
            if (analysisParams.Criteria.Any(c => !projectCriteria.Contains(c)))
                throw new TorridorValidationException("This criteria is not supported by this project.");
            //see if there are any project criteria that are not in the analysis criteria
            //the user is asking to analyze with only a subset of the project criteria
            if (projectCriteria.Any(c => !analysisParams.Criteria.Contains(c))) {
                //we need to set the project criteria, so we need to authorize the user to write to the project
                AuthService.AuthorizeProjectWriter(authProject.ProjectId);
            }
        }
        // This also catches a project that has no criteria of its own when the request gave none.
        if (analysisParams.Criteria.Count == 0)
            throw new TorridorValidationException("This project has no criteria to analyze.");
        //build-vs-analyze gate: refuse while a relationship build is active
        IRelationshipBuildTracker? buildTracker = ServiceProvider.GetService<IRelationshipBuildTracker>();
        if (buildTracker != null && buildTracker.IsBuildActive(authProject.ProjectId))
            throw new TorridorConflictException("Relationships are being built for this project. Try again when the build finishes.");
        //per-project run lock covers both the pending row and the queue row; the tracker GET keys off
        //AnalysisSet.Status, which is "Pending" from the row being added until the service marks it "Running"
        AnalysisQueue AnalysisQueue = ServiceProvider.GetService<AnalysisQueue>()!;
        // TryBeginSubmit and EndSubmit form a per-project lock; the finally block always releases
        // it, even when the save or the enqueue throws.
        if (!AnalysisQueue.TryBeginSubmit(authProject.ProjectId))
            throw new TorridorConflictException("An analysis is already running for this project. Try again when it finishes.");
        AnalysisProgress dto;
        try
        {
            AnalysisSet newAnalysis = new AnalysisSet
            {
                Status = AnalysisSet.AnalysisStatus.Pending,
                HostProjectId = authProject.ProjectId,
                RequestDate = DateTime.UtcNow,
                SpatialOnly = analysisParams.SpatialOnly,
                AnalysisDefaultValues = authProject.Project.AnalysisDefaultValues ?? AnalysisDefault.None,
                Features = analysisParams.FeatureIds.Select(f => new AnalysisFeature() { FeatureId = f }).ToList(),
                Criteria = analysisParams.Criteria.Select(c => new AnalysisCriteria() { Criteria = c }).ToList()
            };
            newAnalysis = Repo.Add(newAnalysis);
            //let EF actually save the changes to the database so that we get an id
            await Repo.SaveChangesAsync();
            dto = Mapper.Map<AnalysisProgress>(newAnalysis);
            //add it to the queue
            AnalysisQueue.AddAnalysis(dto);
        }
        finally
        {
            AnalysisQueue.EndSubmit(authProject.ProjectId);
        }
        //flip the analysis card from queued to running in any open client
        await NotificationService.NotifyAnalysisProgress(dto.ProjectId, dto);
        return dto;        
    }

    /// <summary>
    /// Get the criteria minimum search distance at a specified not-equal value
    /// </summary>
    /// <param name="criteria"></param>
    /// <param name="neq"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<float> GetSearchDistance(string criteria, float neq) {
        AuthService.AuthorizeSystemUser(SystemRole.ProjectWriter);

        DistanceCalculation[] calculation = [new DistanceCalculation() { critID = criteria, neq = neq }];
        //serialize
        String serializedCalculation = calculation.SerializeFromObject();
        //serialize the calculation and send it to the analysis service
        using HttpClient AnalysisServiceClient = new HttpClient();
        AnalysisServiceClient.BaseAddress = new Uri(AnalysisConfigOptions.CurrentValue.AnalysisUrl);
        using StringContent content = new StringContent(serializedCalculation, Encoding.UTF8, "application/json");
        // Waiting on the response blocks the thread before the body is read; any status other than
        // OK is thrown with the engine's response body as the message.
        using (var response = AnalysisServiceClient.PostAsync(PufferfishConstants.SearchDistance, content)) {
            //get the result out
            response.Wait();
            using HttpResponseMessage responseMessage = response.Result;
            string result = await responseMessage.Content.ReadAsStringAsync();
            if (responseMessage.StatusCode != HttpStatusCode.OK) {
                throw new Exception(result);
            }
            //deserialize
            DistanceCalculation distanceResult = result.DeserializeToObject<DistanceCalculation[]>().First();
            // A result value missing from the engine's reply comes back as 0.
            return distanceResult.resultValue ?? 0;
        }       
    }

    /// <summary>
    /// Get the analysis results for a project or a set of features.
    /// </summary>
    /// <param name="ResultTypes"></param>
    /// <param name="HostProjectId"></param>
    /// <param name="FeatureIds"></param>
    /// <returns></returns>
    public async Task<AnalysisResults> GetResults(AnalysisResultTypes ResultTypes, Guid HostProjectId, IEnumerable<Guid>? FeatureIds) {
        //see if they are asking for all the features in a project or just some of them
        if (FeatureIds != null && FeatureIds.Any()) { 
            AuthService.AuthorizeFeatureReads(HostProjectId, FeatureIds);
            return await AnalysisResultsService.GetResultsForFeatures(ResultTypes, FeatureIds);
        } else {
            AuthService.AuthorizeProjectReader(HostProjectId);
            return await AnalysisResultsService.GetResultsForProject(ResultTypes, HostProjectId);
        }
    }

    /// <summary>
    /// Update the analysis results for a project. This should be called after the analysis has been completed.
    /// </summary>
    /// <param name="HostProjectId"></param>
    /// <param name="Results"></param>
    /// <returns></returns>
    public async Task<int> UpdateResults(Guid HostProjectId, AnalysisResults Results) {
        int UpdateCount = 0;        
        //this is a write event
        ProjectUser AuthProject = AuthService.AuthorizeProjectWriter(HostProjectId);
        // All four result sets are applied in one transaction, so one failure rolls back every set
        // and the returned count is discarded.
        using (ITorridorDataTransaction trans = Repo.BeginTransaction("update-analysis-results"))
        {
            try
            {
                //this is a DELETE/INSERT operation, so if a row is already there, it will be deleted first
                UpdateCount += await AnalysisResultsService.ApplyCalculationResults(Results.PlanningCalculationResults, "PlanningCalculationResults", AuthProject.ProjectId);
                UpdateCount += await AnalysisResultsService.ApplyCalculationResults(Results.PesEsCalculationResults, "PesEsCalculationResults", AuthProject.ProjectId);
                //this is a DELETE enmcumbered by with PESA risk IS NOT NULL
                UpdateCount += await AnalysisResultsService.ApplyEncumberanceResults(Results.Encumberances, AuthProject.ProjectId);
                //this is a INSERT
                UpdateCount += await AnalysisResultsService.ApplyErrorResults(Results.AnalysisErrors, AuthProject.ProjectId);
                //commit the transaction
                await trans.CommitAsync();
                return UpdateCount;
            }
            catch
            {
                //rollback the transaction
                trans.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Delete the analysis results for a given set of features
    /// </summary>
    /// <param name="HostProjectId"></param>
    /// <param name="FeatureIds"></param>
    /// <returns></returns>
    public async Task<int> ClearResults(Guid HostProjectId, IEnumerable<Guid>? FeatureIds) {
        //can't do this if there are no features selected
        if (FeatureIds != null && !FeatureIds.Any())
        {
            AuthService.AuthorizeProjectWriter(HostProjectId);
            return 0;
        }

        //choose the clear operation before the transaction so the retry loop can re-run it
        Func<Task<int>> clear;
        if (FeatureIds != null && FeatureIds.Any())
        {
            AuthService.AuthorizeFeatureWrites(HostProjectId, FeatureIds);
            // A single feature takes its own clear path in the results service.
            if (FeatureIds.Count() == 1)
            {
                clear = () => AnalysisResultsService.ClearSingleFeatureResults(FeatureIds.First(), HostProjectId);
            }
            else
            {
                clear = () => AnalysisResultsService.ClearFeatureResults(FeatureIds, HostProjectId);
            }
        }
        else 
        {
            AuthService.AuthorizeProjectWriter(HostProjectId);
            clear = () => AnalysisResultsService.ClearProjectResults(HostProjectId);
        }

        //a concurrent de-analysis can deadlock against the same rows: retry a few times on PG deadlock (40P01)
        int attempt = 1;
        int Count;
        while (true)
        {
            using (ITorridorDataTransaction trans = Repo.BeginTransaction("clear-analysis-results"))
            {
                try
                {
                    Count = await clear();
                    await trans.CommitAsync();
                    break;
                }
                catch (DbException ex) when (ex.SqlState == "40P01" && attempt < MaxClearDeadlockRetries)
                {
                    Console.WriteLine($"Clear analysis results deadlocked (attempt {attempt} of {MaxClearDeadlockRetries}), retrying: {ex.Message}");
                }
            }
            // The delay grows linearly: 100 ms after the first deadlock, 200 ms after the second.
            await Task.Delay(DeadlockRetryDelayMs * attempt);
            attempt++;
        }

        //tell open clients those features are no longer analyzed
        await NotificationService.NotifyFeaturesDeanalyzed(HostProjectId, FeatureIds);

        return Count;
    }

    /// <summary>
    /// Get the text details explaining why the source has an encumberance or calculation result with the target. Target is
    /// either a feature or a project.
    /// </summary>
    /// <param name="Request"></param>
    /// <returns></returns>
    public async Task<AnalysisTextResult> GetAnalysisTextDetails(AnalysisTextRequest Request) {
        AuthService.AuthorizeProjectReader(Request.ProjectId);
        //call the analysis engine
        IFeatureAnalyzer analyzer = ServiceProvider.GetService<IFeatureAnalyzer>()!;
        return await analyzer.GetAnalysisTextDetails(Request);
    }
}
