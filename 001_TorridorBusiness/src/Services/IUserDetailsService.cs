/*
 * Reads a user's details by id and saves updated details asynchronously.
 */
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.Services
{
    public interface IUserDetailsService
    {
        User GetDetails(Guid UserId);
        Task<User> UpdateDetails(User UserDetails);
    }
}
