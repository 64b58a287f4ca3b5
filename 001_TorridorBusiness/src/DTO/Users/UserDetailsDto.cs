/*
 * Adds the user's projects, logins and project access requests to the user summary; these lists
 * start null, not empty.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.DTO.Users;

public class UserDetailsDto : UserInfo
{
    public List<UserProjectInfo> Projects { get; set; } = null!;
    public List<UserLoginInfo> Logins { get; set; } = null!;
    public List<ProjectAccessRequestInfo> ProjectAccessRequests { get; set; } = null!;
}
