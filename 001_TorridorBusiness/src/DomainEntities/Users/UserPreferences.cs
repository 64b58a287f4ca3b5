using System;

namespace Torridor.Business.DomainEntities.Users
{
    /// <summary>
    /// A user's app-wide preferences, persisted as one JSON document per section (for example
    /// <c>dashboard</c> or <c>map</c>); composite key of user and section.
    /// <c>SchemaVersion</c> is the client-assigned version of the document's shape, accepted
    /// verbatim on writes and returned on reads; the server does not interpret it.
    /// </summary>
    public class UserPreferences
    {
        /// <summary>
        /// Together with Section forms the composite key, so a user holds at most one document per
        /// section.
        /// </summary>
        public Guid UserId { get; set; }
        public string Section { get; set; }
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Opaque JSON stored as given; it is read back together with SchemaVersion.
        /// </summary>
        public string Document { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
