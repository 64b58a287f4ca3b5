/*
 * Returns the signed-in user's basemap options: the full list and the single default. Each is read
 * synchronously from the injected basemap business object with no further processing.
 */
using Torridor.Business.BO;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.DTO.Projects;

namespace Torridor.Api.Controllers

{
    [Produces("application/json")]
    [Route("api/basemaps")]
    [TorridorAuth]
    public class BasemapController : Controller
    {
        private IBasemapBo BO
        {
            get;
            set;
        }

        public BasemapController(IBasemapBo bo)
        {
            BO = bo;
        }

        /// <summary>
        /// Clears the business-object reference when the framework disposes the controller at the
        /// end of the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.BO = null;
        }

        [HttpGet]
        [Route("user")]
        public IEnumerable<ProjectDetailsDto.BasemapInfo> GetBasemaps()
        {
            return BO.UserBasemaps();
        }

        [HttpGet]
        [Route("userdefault")]
        public ProjectDetailsDto.BasemapInfo DefaultBasemap()
        {
            return BO.UserDefaultBasemap();
        }

    }
}
