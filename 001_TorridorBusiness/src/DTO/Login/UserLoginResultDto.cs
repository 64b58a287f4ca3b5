/*
 * Returns a login result: user name, bearer token, system roles and an integer expires value.
 */
using Torridor.Business.DomainEntities;

namespace Torridor.Business.DTO.Login;

public class UserLoginResultDto
{
    public string? userName { get; set; }
    public string? bearerToken { get; set; }
    public SystemRole systemRoles { get; set; }
    public int expires { get; set; }
}
