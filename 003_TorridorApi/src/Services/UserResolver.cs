/*
 * Returns the current user's Guid ID by passing the active `HttpContext` user to
 * `AuthExtensions.GetGuidUserIdFromClaims`; it depends on a live request, since `HttpContext` is
 * read without a null check.
 */
using Torridor.Api.Services.auth;
using Torridor.Business.Services.Auth;
using Microsoft.AspNetCore.Http;
using System;
using System.Security.Claims;

namespace Torridor.Api.Services
{

    public class UserResolver : IUserResolver
    {
        private readonly IHttpContextAccessor _context;

        public UserResolver(IHttpContextAccessor context)
        {
            _context = context;
        }

        public Guid GetUserId()
        {
            return Torridor.Api.Services.auth.AuthExtensions.GetGuidUserIdFromClaims(_context.HttpContext.User);
        }

    }

}
