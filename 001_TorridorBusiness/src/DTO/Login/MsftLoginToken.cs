/*
 * Wraps one nullable token string, shaped like GoogleLoginToken.
 */
namespace Torridor.Business.DTO.Login;

public class MsftLoginToken
{
    public string? token { get; set; }
}
