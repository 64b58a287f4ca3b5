/*
 * Makes endpoints require the Bearer scheme and reads back the userId claim that AuthManager
 * writes into tokens.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using System;
namespace Torridor.Api.Services.auth;


/// <summary>
/// Required for Authenticating Client
/// </summary>
public class TorridorAuthAttribute : AuthorizeAttribute
{
   public TorridorAuthAttribute()
   {
      AuthenticationSchemes = AuthManager.AuthScheme;
   }
}

public static class AuthExtensions
{
    public static Guid GetGuidUserIdFromClaims(this ClaimsPrincipal user)
    {
        // A missing userId claim yields Guid.Empty, while a present but non-GUID value makes
        // Guid.Parse throw.
        var claim = user.FindFirst(c => c.Type == AuthManager.userIdClaim);
        return claim == null
            ? Guid.Empty
            : Guid.Parse(claim.Value);
    }

    public static int GetIntUserIdFromClaims(this ClaimsPrincipal user)
    {
        // A missing claim yields 0, and int.Parse throws on any value that is not an integer.
        var claim = user.FindFirst(c => c.Type == AuthManager.userIdClaim);
        return claim == null
            ? 0
            : int.Parse(claim.Value);
    }
}
