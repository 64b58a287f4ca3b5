/*
 * A user is Active (1) or Inactive (2); the default value 0 has no name.
 */
namespace Torridor.Business.DomainEntities
{
    public enum UserState
    {
        Active = 1,
        Inactive = 2
    }
}
