using System;

namespace Torridor.Business.DTO.Users
{
    /// <summary>
    /// Simple code for moving user customer information around
    /// </summary>
    public class CustomerInfo
    {
        /// <summary>
        /// Nullable, unlike UserInfo.CustomerId, so callers must check it before use.
        /// </summary>
        public Guid? Id { get; set; }
        public string Name { get; set; } = null!;

        /// <summary>
        /// calculated value of users with any level other than viewer
        /// </summary>
        public int UserCount { get; set; }
        /// <summary>
        /// Number of editor licenses
        /// </summary>
        public int EditorCount { get; set; }

        public bool Active { get; set; }
        public bool IsDefault { get; set; }
    }
}
