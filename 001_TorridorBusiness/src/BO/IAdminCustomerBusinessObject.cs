using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.DTO.Users;

namespace Torridor.Business.BO;

/// <summary>
/// Defines customer administration operations
/// </summary>
public interface IAdminCustomerBusinessObject
{
    /// <summary>
    /// Creates a customer record from the supplied template.
    /// </summary>
    /// <param name="template">The customer details to persist.</param>
    /// <returns>The created customer details.</returns>
    Task<CustomerDetailsDto> AddAsync ( CustomerDetailsDto template );

    /// <summary>
    /// Updates an existing customer record from the supplied template.
    /// </summary>
    /// <param name="template">The customer details to persist.</param>
    /// <returns>The updated customer details.</returns>
    Task<CustomerDetailsDto> UpdateAsync ( CustomerDetailsDto template );

    /// <summary>
    /// Deletes a customer record and related data.
    /// </summary>
    /// <param name="id">The customer identifier.</param>
    Task DeleteAsync ( Guid id );

    /// <summary>
    /// Gets details for a customer.
    /// </summary>
    /// <param name="id">The customer identifier.</param>
    /// <returns>The customer details.</returns>
    Task<CustomerDetailsDto> DetailsAsync ( Guid id );

    /// <summary>
    /// Gets a paginated list of customers.
    /// </summary>
    /// <param name="page">The page number to get.</param>
    /// <param name="pageSize">The number of items per page.</param>
    /// <returns>A list of customer details.</returns>
    Task<List<CustomerInfo>> GetAsync ( int page = 0, int pageSize = 50 );
}
