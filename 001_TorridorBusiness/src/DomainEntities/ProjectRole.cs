/*
 * Project roles as bits: ProjectUser is reader plus writer (6), and All adds Administrator (7).
 */
namespace Torridor.Business.DomainEntities
{
    public enum ProjectRole
    {
        None = 0,
        Administrator = 1,
        ProjectReader = 2,
        ProjectWriter = 4,
        ProjectUser = ProjectReader|ProjectWriter,
        All = Administrator|ProjectReader|ProjectWriter,

    }
}
