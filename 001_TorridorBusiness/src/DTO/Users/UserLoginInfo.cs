/*
 * Describes one login of a user: its account type, an optional last login time and its login data.
 */
using Torridor.Business.DomainEntities;

namespace Torridor.Business.DTO.Users;

public class UserLoginInfo
{
    public Guid Id { get; set; }
    public UserLoginType AccountType { get; set; }
    public DateTime? LastLogin { get; set; }
    public string LoginData { get; set; } = null!;
}
