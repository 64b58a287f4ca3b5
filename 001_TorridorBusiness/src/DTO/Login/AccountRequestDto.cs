/*
 * Carries account request fields: an optional id, handle, email, id token, organization, customer
 * id and password, plus a UserLoginType.
 */
using Torridor.Business.DomainEntities;

namespace Torridor.Business.DTO.Login;

public class AccountRequestDto
{
    public Guid? id { get; set; }
    public string? handle { get; set; }
    public string? email { get; set; }
    public string? idToken { get; set; }
    public UserLoginType loginType { get; set; }
    public string? organization { get; set; }
    public Guid? customerId { get; set; }
    public string? password { get; set; }
}
