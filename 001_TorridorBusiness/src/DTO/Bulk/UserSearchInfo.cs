/*
 * Per-user summary rows, plus the text filter and sort options for searching users and user
 * requests.
 */
using Torridor.Business.DomainEntities;
using System;

namespace Torridor.Business.DTO.Bulk
{
    public class UserSearchInfo
    {
        public Guid UserId { get; set; }
        public string Handle { get; set; }
        public string Email { get; set; }
        public DateTime? LastLogin { get; set; }
        public UserState Status { get; set; }
    }

    public class UserSearchParameters
    {
        /// <summary>
        /// Each sort key is its own bit and Descending is the separate bit 256, so values combine
        /// with OR; for example, Email | Descending is 2 + 256 = 258.
        /// </summary>
        [Flags]
        public enum UserSortBy
        {
            None = 0,
            UserHandle = 1,
            Email = 2,
            FirstName = 4,
            LastName = 8,
            LastLogin = 16,
            Descending = 256
        }
        public string? TextFilter { get; set; }
        public bool IncludeArchived { get; set; }
        public UserSortBy SortOrder { get; set; }
    }

    public class UserRequestSearchParameters
    {
        [Flags]
        public enum RequestSortBy
        {
            None = 0,
            UserHandle = 1,
            Email = 2,
            /// <summary>
            /// Here Login is 4, but in UserSortBy the value 4 is FirstName, so the numbers of the
            /// two enums do not carry over between them.
            /// </summary>
            Login = 4,
            DateRequested = 8,
            Descending = 256
        }
        public string? TextFilter { get; set; }
        public RequestSortBy SortOrder { get; set; }
    }

}
