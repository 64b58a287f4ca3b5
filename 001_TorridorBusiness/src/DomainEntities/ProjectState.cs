/*
 * A project is Active (1) or Archived (2); the default value 0 has no name.
 */
namespace Torridor.Business.DomainEntities
{
    public enum ProjectState
    {
        Active = 1,
        Archived = 2
    }
}
