/*
 * Exposes the analysis workflow of the business layer as JSON endpoints. Runs are started and
 * cancelled by batch, stored results for a project are read, overwritten or cleared, and search
 * distances and text details are looked up. Every action but one awaits a single call on the
 * injected analysis business object and returns its value unchanged. The criteria dictionary alone
 * is served from the injected dictionary service. The controller keeps no state of its own beyond
 * those two references.
 */
using Torridor.Business.BO;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;
using Torridor.Business.Services;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers

{
    /// <summary>
    /// Every action requires a signed-in user through TorridorAuth; the business object does the
    /// analysis work and this class only maps routes onto it.
    /// </summary>
    [Produces("application/json")]
    [Route("api/analysis")]
    [TorridorAuth]
    public class AnalysisController : ControllerBase
    {
        private IAnalysisBusinessObject bo;
        private ICriteriaDictionary _criteriaDictionary;
        public AnalysisController(
            IAnalysisBusinessObject BO,
            ICriteriaDictionary criteriaDictionary)
        {
            bo = BO;
            _criteriaDictionary = criteriaDictionary;
        }

        [HttpPost]
        [Route("analyze")]
        public async Task<AnalysisProgress> Analyze([FromBody] AnalysisParams analysisParams)
        {
            return await bo.Analyze(analysisParams);
        }

        /// <summary>
        /// The float constraint means a segment that does not parse as a float, such as abc, fails
        /// to match the route and gives 404 before this action runs.
        /// </summary>
        [HttpGet]
        [Route("{criteria}/searchdistance/{neq:float}")]
        public async Task<float> GetSearchDistance(string criteria, float neq)
        {
            return await bo.GetSearchDistance(criteria, neq);
        }

        [HttpGet]
        [Route("dictionary")]
        public Task<string[]> GetCriteriaDictionary() { 
            // Only the dictionary's values are returned and its keys are dropped; Task.FromResult
            // wraps the synchronous read in a completed task.
            return Task.FromResult(_criteriaDictionary.CriteriaData.Values.ToArray());
        }

        /// <summary>
        /// Two routes share this action. Without the trailing int segment, ResultTypes stays
        /// AnalysisResultTypes.All, while results/{id}/2 binds 2 cast to the enum. The feature ids
        /// travel in the body, so this read is a POST.
        /// </summary>
        [HttpPost]
        [Route("results/{projectId:guid}")]
        [Route("results/{projectId:guid}/{ResultTypes:int}")]
        public async Task<AnalysisResults> GetResults(Guid projectId, [FromBody] IEnumerable<Guid> featureIds, AnalysisResultTypes ResultTypes = AnalysisResultTypes.All)
        {
            return await bo.GetResults(ResultTypes, projectId, featureIds);
        }

		[HttpPost]
        [Route("update/{projectId:guid}")]
		public async Task<int> UpdateResults(Guid projectId, [FromBody] AnalysisResults results)
        {
			return await bo.UpdateResults(projectId, results);
        }

        [HttpPost]
        [Route("clear/{projectId:guid}")]
        public async Task Clear(
            Guid projectId,
            [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)]
            IEnumerable<Guid>? featureIds)
        {
            // The class has no ApiController attribute, so a body that is present but is not a
            // list of GUIDs does not stop the request automatically; this check turns it into a
            // validation error. An empty body is allowed and reaches ClearResults as null.
            if (!ModelState.IsValid)
            {
                throw new Torridor.Business.Exceptions.TorridorValidationException("Invalid feature list.");
            }
            await bo.ClearResults(projectId, featureIds);
        }

        [HttpPost]
        [Route("cancel")]
        public async Task<AnalysisProgress> Cancel([FromBody] int batchId)
        {
            return await bo.Cancel(batchId);
        }

        [HttpPost]
        [Route("results/text")]
        public async Task<AnalysisTextResult> GetAnalysisText([FromBody] AnalysisTextRequest AnalysisIds)
        {
            return await bo.GetAnalysisTextDetails(AnalysisIds);
        }

    }
}
