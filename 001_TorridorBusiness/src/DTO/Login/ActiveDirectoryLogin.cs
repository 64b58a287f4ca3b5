/*
 * Holds email and password credentials, both defaulting to empty strings rather than null.
 */
namespace Torridor.Business.DTO.Login;

public class ActiveDirectoryLogin
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
