/*
 * Converts between the system-wide and per-project role enums by pairing the writer, reader and
 * admin roles; any other value maps to None.
 */
using Torridor.Business.DomainEntities;

namespace Torridor.Business.Services.Auth;

public static class AuthExtensions
{
    /// <summary>
    /// SystemRole.Administrator has no arm here, so it becomes ProjectRole.None. A value with
    /// several flags combined also becomes None, because the switch matches exact values.
    /// </summary>
    public static ProjectRole ToProjectRole(this SystemRole systemRole)
    {
        return systemRole switch
        {
            SystemRole.ProjectWriter => ProjectRole.ProjectWriter,
            SystemRole.ProjectReader => ProjectRole.ProjectReader,
            SystemRole.ProjectAdmin => ProjectRole.Administrator,
            _ => ProjectRole.None,
        };
    }

    public static SystemRole ToSystemRole(this ProjectRole projectRole)
    {
        return projectRole switch
        {
            ProjectRole.ProjectWriter => SystemRole.ProjectWriter,
            ProjectRole.ProjectReader => SystemRole.ProjectReader,
            ProjectRole.Administrator => SystemRole.ProjectAdmin,
            _ => SystemRole.None,
        };
    }
}
