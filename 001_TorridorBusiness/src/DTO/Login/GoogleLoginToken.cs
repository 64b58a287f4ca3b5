/*
 * Wraps a name for NoAuthLogin and a token for Google login.
 */
namespace Torridor.Business.DTO.Login;

public class NoAuthLogin
{
    public string? name { get; set; }
}

public class GoogleLoginToken
{
    public string? token { get; set; }
}
