/*
 * Updates a user's info and reads the current user's own details.
 */
using Torridor.Business.DTO.Users;

namespace Torridor.Business.BO
{
    public interface IUserBo
    {
        Task<UserInfo?> Update(UserInfo details);
        Task<UserDetailsDto> MyDetails();
    }
}
