/*
 * Admin HTTP endpoints for pending account registrations. Each action forwards its request
 * straight to IAdminUserRequestBo and returns that call's result or task unchanged. Approvals take
 * the role to grant as an integer route segment, which is bound to SystemRole.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Users;
namespace Torridor.Api.Controllers.admin
{
    /// <summary>
    /// No sysadmin check is made in this class; it relies on TorridorAuth and on the business object
    /// for role checks.
    /// </summary>
    [Produces("application/json")]
    [Route("api/admin/registrations")]
    [Api.Services.auth.TorridorAuth]
    public class RegistrationsController
    {
        /// <summary>
        /// Injected business object that does all of the approval, rejection and listing work.
        /// </summary>
        public IAdminUserRequestBo AdminRegistrationBo { get; }

        public RegistrationsController(IAdminUserRequestBo AdminRegistrationBo)
        {
            this.AdminRegistrationBo = AdminRegistrationBo;
        }

        /// <summary>
        /// The {Role:int} constraint means a non-numeric role segment matches no route. A number is
        /// bound to SystemRole, so approve/one/2 passes (SystemRole)2.
        /// </summary>
        [HttpPost]
        [Route("approve/one/{Role:int}")]
        public Task<UserInfo> ApproveOne([FromBody] AccountRequestDto Registration, SystemRole Role)
        {
            return AdminRegistrationBo.ApproveOne(Registration, Role);
        }

        /// <summary>
        /// Batch form: the body is a JSON array of registration ids, passed on with the single role
        /// from the route.
        /// </summary>
        [HttpPost]
        [Route("approve/{Role:int}")]
        public Task<IEnumerable<UserInfo>> Approve([FromBody] List<Guid> RegistrationIds, SystemRole Role)
        {
            return AdminRegistrationBo.Approve(RegistrationIds, Role);
        }

        [HttpPost]
        [Route("reject")]
        public Task Reject([FromBody] List<Guid> RegistrationIds)
        {
           return AdminRegistrationBo.Reject(RegistrationIds);
        }

        [HttpGet]
        [Route("get")]
        public IEnumerable<AccountRequestDto> Get()
        {
            return AdminRegistrationBo.Get();
        }
    }
}
