/*
 * Maps placement-analysis routes straight onto IPlacementAnalysisBusinessObject, one call per
 * action, with no checks or mapping in the controller beyond the TorridorAuth attribute. List and
 * Create take a project id, and every other route takes an analysis id. Through these routes a
 * client creates an analysis, updates it and its results, starts or cancels a run, reads its info,
 * feature, results and per-calculation details, builds relationships and deletes it.
 */
using Microsoft.AspNetCore.Mvc;
using Torridor.Business.BO;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers
{
    [Route("api/placement-analysis")]
    [TorridorAuth]
    [Produces("application/json")]
    public class PlacementAnalysisController : ControllerBase
    {
        /// <summary>
        /// The only dependency; every action hands its arguments to this object unchanged.
        /// </summary>
        private IPlacementAnalysisBusinessObject BO;

        public PlacementAnalysisController(IPlacementAnalysisBusinessObject BO)
        {
            this.BO = BO;
        }

        [HttpGet]
        [Route("list/{projectId:guid}")]
        public async Task<List<PlacementAnalysisInfo>> List(Guid projectId)
        { return await BO.List(projectId); }

        [HttpGet]
        [Route("{id:guid}")]
        public async Task<PlacementAnalysisInfo> GetInfo(Guid id)
        { return await BO.GetInfo(id); }

        [HttpGet]
        [Route("{id:guid}/feature")]
        public async Task<PlacementFeatureInfo> GetFeature(Guid id)
        { return await BO.GetFeature(id); }

        [HttpGet]
        [Route("{id:guid}/results")]
        public async Task<PlacementResults> GetResults(Guid id)
        { return await BO.GetResults(id); }

        /// <summary>
        /// This POST takes a project id in its route, while the other POST routes take the analysis
        /// id.
        /// </summary>
        [HttpPost]
        [Route("{projectId:guid}")]
        public async Task<PlacementAnalysisInfo> Create(Guid projectId, [FromBody] PlacementAnalysisCreateRequest request)
        { return await BO.Create(projectId, request); }

        [HttpPost]
        [Route("{id:guid}/update")]
        public async Task<PlacementAnalysisInfo> Update(Guid id, [FromBody] PlacementAnalysisUpdateRequest request)
        { return await BO.Update(id, request); }

        /// <summary>
        /// Returns the int from BO.UpdateResults as the response body.
        /// </summary>
        [HttpPost]
        [Route("{id:guid}/results/update")]
        public async Task<int> UpdateResults(Guid id, [FromBody] PlacementResultsUpdateRequest request)
        { return await BO.UpdateResults(id, request); }

        /// <summary>
        /// The int route constraint means a calcId that is not an integer does not match this
        /// route.
        /// </summary>
        [HttpGet]
        [Route("{id:guid}/calculations/{calcId:int}/details")]
        public async Task<PlacementCalculationDetails> GetCalculationDetails(Guid id, int calcId)
        { return await BO.GetCalculationDetails(id, calcId); }

        /// <summary>
        /// Run returns progress, not results; the results are read through GetResults.
        /// </summary>
        [HttpPost]
        [Route("{id:guid}/run")]
        public async Task<PlacementAnalysisProgress> Run(Guid id, [FromBody] PlacementRunRequest request)
        { return await BO.Run(id, request); }

        [HttpPost]
        [Route("{id:guid}/cancel")]
        public async Task<PlacementAnalysisProgress> Cancel(Guid id)
        { return await BO.Cancel(id); }

        [HttpPost]
        [Route("{id:guid}/build-relationships")]
        public async Task<PlacementFeatureInfo> BuildRelationships(Guid id)
        { return await BO.BuildRelationships(id); }

        /// <summary>
        /// Returns no body.
        /// </summary>
        [HttpDelete]
        [Route("{id:guid}")]
        public async Task Delete(Guid id)
        { await BO.Delete(id); }
    }
}
