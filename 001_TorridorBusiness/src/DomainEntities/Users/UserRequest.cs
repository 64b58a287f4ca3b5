/*
 * Holds an account request's handle, email, creation date and optional organization, together with
 * the same account type and login data fields a Login row carries.
 */
using System;
using static Torridor.Business.DomainEntities.Users.Login;

namespace Torridor.Business.DomainEntities.Users
{
    public class UserRequest
    {
        public Guid Id { get; set; }
        public string Handle { get; set; }
        public string Email { get; set; }
        public DateTime DateCreated { get; set; }
        public string? Organization { get; set; }
        public UserLoginType AccountType { get; set; }
        public string LoginData { get; set; }
    }
}
