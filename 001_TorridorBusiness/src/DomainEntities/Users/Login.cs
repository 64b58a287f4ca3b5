/*
 * Links one user account to a sign-in method, storing its account type, login data and the
 * optional time of last login.
 */
using System;

namespace Torridor.Business.DomainEntities.Users
{
    public class Login
    {
        public Guid Id { get; set; }

        public UserLoginType AccountType { get; set; }

        public string LoginData { get; set; }

        public User UserAccount { get; set; }
        public Guid UserAccountId { get; set; }

        public DateTime? LastLogin { get; set; }
    }
}
