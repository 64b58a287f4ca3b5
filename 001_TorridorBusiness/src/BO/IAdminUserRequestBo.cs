using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Users;

namespace Torridor.Business.BO;

/// <summary>
/// Defines user administration operations
/// </summary>
public interface IAdminUserRequestBo
{
    /// <summary>
    /// Approves a single account request.
    /// </summary>
    /// <param name="Registration">The account request to approve</param>
    /// <param name="Role">The role to assign to the resulting user account</param>
    /// <returns>The approved user's info</returns>
    Task<UserInfo> ApproveOne(AccountRequestDto Registration, SystemRole Role);

    /// <summary>
    /// Approves account requests and creates user accounts with the specified role
    /// </summary>
    /// <param name="RegistrationIds">The IDs of the account requests to approve</param>
    /// <param name="Role">The role to assign to the created user accounts</param>
    /// <returns>The approved user accounts</returns>
    Task<IEnumerable<UserInfo>> Approve(List<Guid> RegistrationIds, SystemRole Role);

    /// <summary>
    /// Rejects account requests
    /// </summary>
    /// <param name="RegistrationIds">The IDs of the account requests to reject</param>
    Task Reject(List<Guid> RegistrationIds);

    /// <summary>
    /// Gets a list of account requests
    /// </summary>
    /// <returns>A list of requests</returns>
    IEnumerable<AccountRequestDto> Get();
}
