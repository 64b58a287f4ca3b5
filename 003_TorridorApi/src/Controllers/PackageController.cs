/*
 * Exposes one authenticated GET route that asks IPackageBusinessObject for a new package template
 * for a feature and returns it as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.Services;
using Torridor.Business.DTO.Packages;
using Torridor.Business.BO;
using System;

namespace Torridor.Api.Controllers
{
    [Route("api/packages")]
    [Produces("application/json")]
    [TorridorAuth]
    public class PackageController : IDisposable
    {
        public IPackageBusinessObject BO { get; private set; }
  
        public PackageController(IPackageBusinessObject bo)
        {
            BO = bo;
        }

        /// <summary>
        /// Implemented explicitly, so Dispose can only be reached through an IDisposable reference.
        /// It just drops the BO reference and does not dispose the business object.
        /// </summary>
        void IDisposable.Dispose()
        {
            BO = null;
        }

        [HttpGet]
        [Route("{featureId:guid}/new")]
        public PackageDetails CreatePackageTemplate(Guid featureId)
        {
            return BO.CreatePackageTemplate(featureId);
        }

    }
}
