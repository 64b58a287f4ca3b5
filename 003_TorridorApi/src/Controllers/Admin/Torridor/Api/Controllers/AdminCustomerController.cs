/*
 * Admin customer endpoints to add, update, delete, show details and list in pages. Each action
 * awaits the matching async method on IAdminCustomerBusinessObject and returns its result
 * unchanged. The controller itself adds only routing and binding.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.DTO.Users;

namespace Torridor.Api.Controllers.admin.Torridor.Api.Controllers
{
    /// <summary>
    /// Plain class with no auth check of its own; it relies on TorridorAuth and on the business
    /// object.
    /// </summary>
    [Produces("application/json")]
    [Route("api/admin/customers")]
    [TorridorAuth]
    public class AdminCustomerController
    {
        /// <summary>
        /// Sole dependency; every action goes through it.
        /// </summary>
        private readonly IAdminCustomerBusinessObject _adminCustomerBo;

        public AdminCustomerController(IAdminCustomerBusinessObject adminCustomerBo)
        {
            _adminCustomerBo = adminCustomerBo;
        }

        [HttpPost]
        [Route("add")]
        public async Task<CustomerDetailsDto> Add([FromBody] CustomerDetailsDto template)
        {
            return await _adminCustomerBo.AddAsync(template);
        }

        [HttpPost]
        [Route("update")]
        public async Task<CustomerDetailsDto> Update([FromBody] CustomerDetailsDto template)
        {
            return await _adminCustomerBo.UpdateAsync(template);
        }

        [HttpPost]
        [Route("delete/{id:guid}")]
        public async Task Delete(Guid id)
        {
             await _adminCustomerBo.DeleteAsync(id);
        }
        [HttpGet]
        [Route("details/{id:guid}")]
        public async Task<CustomerDetailsDto> Details(Guid id)
        {
            return await _adminCustomerBo.DetailsAsync(id);
        }

        [HttpGet]
        [Route("list")]
        public async Task<List<CustomerInfo>> Get([FromQuery] int page = 0, [FromQuery] int pageSize = 50)
        {
            return await _adminCustomerBo.GetAsync(page, pageSize);
        }
    }
}
