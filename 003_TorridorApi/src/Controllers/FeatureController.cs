/*
 * Exposes map features and their layouts as JSON endpoints. Reads go straight to the injected
 * feature business object. Every change (adding, saving or deleting features, and editing or
 * deleting a layout) instead takes a command object and the command business object from the
 * request's services. Each change hands the command as a lambda to DoAuthorizedCommand along with
 * the route's project id, so that wrapper decides whether and when the command runs. Bodies for
 * adding and deleting features are checked by RequireBody inside that lambda before the command
 * sees them.
 */
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.Commands.Feature;
using Torridor.Business.DTO.Bulk;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Common;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers

{
    [Produces("application/json")]
    [Route("api/mapfeatures")]
    [TorridorAuth]
    public class FeatureController : IDisposable
    {
        public IFeatureBusinessObject BO
        {
            get;
            private set;
        }

        public FeatureController(IFeatureBusinessObject bo, IServiceProvider serviceProvider)
        {
            BO = bo;
        }

        void IDisposable.Dispose()
        {
            this.BO = null;
        }

        /// <summary>
        /// Materializes the body once with ToList, so the null-entry check and the command see the
        /// same items and a lazy sequence is not enumerated twice. A missing body or any null
        /// element, for example [{...}, null], throws TorridorValidationException, while an empty
        /// list passes. Because callers invoke it inside the command lambda, the check happens only
        /// when DoAuthorizedCommand runs that lambda.
        /// </summary>
        private static IEnumerable<T> RequireBody<T>(IEnumerable<T> body)
        {
            var list = body?.ToList();
            if (list == null || list.Any(i => i == null))
            {
                throw new TorridorValidationException("Invalid feature data.");
            }

            return list;
        }

        /// <summary>
        /// Layout edits go through the same authorized command wrapper as feature changes, but the
        /// request body is handed on as it is, without RequireBody.
        /// </summary>
        [HttpPost]
        [Route("edit-layout/{projectId:guid}")]
        public async Task<EditLayoutResult> EditLayout(
            [FromServices] ICommandBusinessObject commandsBo,
            [FromServices] IEditLayoutCommand cmd,
            [FromBody] EditLayoutRequest request,
            Guid projectId)
        {
            return await commandsBo.DoAuthorizedCommand(
                projectId,
                () => cmd.Do(request, projectId));
        }

        /// <summary>
        /// Layout reads are synchronous and go to the feature business object directly, outside the
        /// command wrapper.
        /// </summary>
        [HttpGet]
        [Route("layout/{projectId:guid}/{layoutId:guid}")]
        public LayoutDetails GetLayout(Guid projectId, Guid layoutId)
        {
            return BO.GetLayout(projectId, layoutId);
        }

        [HttpGet]
        [Route("layouts/{projectId:guid}")]
        public List<LayoutListItem> ListLayouts(Guid projectId)
        {
            return BO.ListLayouts(projectId);
        }

        [HttpPost]
        [Route("delete-layout/{projectId:guid}/{layoutId:guid}")]
        public async Task<DeleteLayoutResult> DeleteLayout(
            [FromServices] ICommandBusinessObject commandsBo,
            [FromServices] IDeleteLayoutCommand cmd,
            Guid projectId,
            Guid layoutId)
        {
            return await commandsBo.DoAuthorizedCommand(
                projectId,
                () => cmd.Do(layoutId, projectId));
        }

        [HttpPost]
        [Route("add/{projectId:guid}")]
        public async Task<IEnumerable<FeatureDetails>> Add(
            [FromServices] ICommandBusinessObject commandsBo,
            [FromServices] IAddFeaturesCommand cmd,
            [FromBody] IEnumerable<FeatureDetails> templates,
            Guid projectId)
        {
            return await commandsBo.DoAuthorizedCommand(
                projectId,
                () => cmd.Do(RequireBody(templates), projectId));
        }

        /// <summary>
        /// NO LONGER USED.
        /// </summary>
        [HttpPost]
        [Route("update/{projectId:guid}")]
        public IEnumerable<FeatureDetails> Update(Guid projectId)
        {
            throw new TorridorValidationException("Torridor was updated. Reload the page and try again.");
        }

        /// <summary>
        /// The whole save request goes to the command's Save method rather than Do, and it is not
        /// checked by RequireBody.
        /// </summary>
        [HttpPost]
        [Route("save/{projectId:guid}")]
        public async Task<IEnumerable<FeatureDetails>> Save(
            [FromServices] ICommandBusinessObject commandsBo,
            [FromServices] IUpdateFeaturesCommand cmd,
            [FromBody] FeatureSaveRequest request,
            Guid projectId)
        {
            return await commandsBo.DoAuthorizedCommand(
                projectId,
                () => cmd.Save(request, projectId));
        }

        [HttpPost]
        [Route("delete/{projectId:guid}")]
        public async Task Delete(
            [FromServices] ICommandBusinessObject commandsBo,
            [FromServices] IDeleteFeaturesCommand cmd,
            [FromBody] IEnumerable<Guid> featureIds,
            Guid projectId)
        {
            await commandsBo.DoAuthorizedCommand(
                projectId,
                () => cmd.Do(RequireBody(featureIds), projectId));
        }

        [HttpGet]
        [Route("{projectId:guid}/{featureId:guid}")]
        public FeatureDetails GetFeature(Guid ProjectId, Guid featureId)
        {
            // The single id is wrapped in a one-element array and the first result is returned; if
            // the business object yields no feature, First throws InvalidOperationException.
            return BO.Get(ProjectId, new Guid[] { featureId }).Result.First();
        }

        [HttpGet]
        [Route("dash/{featureId:guid}")]
        public async Task<FeatureDash> GetDash(Guid featureId)
        {
            return await BO.GetDash(featureId);
        }

        /// <summary>
        /// This read is a POST because the list of ids comes in the body.
        /// </summary>
        [HttpPost]
        [Route("{projectId:guid}/get")]
        public async Task<IEnumerable<FeatureDetails>> GetFeatures(Guid projectId, [FromBody] IEnumerable<Guid> featureIds)
        {
            return await BO.Get(projectId, featureIds);
        }

        [HttpGet]
        [Route("default/{projectId:guid}")]
        public async Task<FeatureInfo> Default(Guid projectId)
        {
            return await BO.Default(projectId);
        }

        [HttpPost]
        [Route("search")]
        public async Task<SearchResult<FeatureDetails>> Search([FromBody] FeatureSearchParameters SearchParams, [FromQuery] int? Page, [FromQuery] int? PageSize)
        {
            return await Task.FromResult(BO.SearchFeatures(SearchParams, Page, PageSize));
        }
    }
}
