/*
 * Supplies the id of the current user as a single Guid.
 */
namespace Torridor.Business.Services.Auth
{
    public interface IUserResolver
    {
        Guid GetUserId();
    }
}
