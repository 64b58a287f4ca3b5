using System;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// Project-level punch-list item. Optionally anchored to a map feature; if the
    /// feature is later deleted the todo remains (project-scoped, restorable).
    /// </summary>
    public class TodoItem : Versionable
    {
        // many:1 project to todo
        public Guid HostProjectId { get; set; }
        public Project HostProject { get; set; }

        // Nullable: todos can exist without a feature. Server doesn't enforce a
        // feature-existence FK because we want todos to survive feature deletion.
        public Guid? FeatureId { get; set; }

        // Snapshot of the linked feature's Name at todo creation, used for display only if the
        // feature disappears. Nullable; legacy rows are left as-is (no backfill).
        public string? FeatureName { get; set; }

        public string Note { get; set; }
        /// <summary>
        /// Null until a corrective action is written.
        /// </summary>
        public string? CorrectiveAction { get; set; }

        // Plain string (not an enum) so the client palette can evolve without
        // forcing a server schema migration. Idle/InProgress/Blocked/Done are the
        // current values but other strings are accepted.
        public string Status { get; set; }

        // Explicit user-declared completion. Status drives Completed; CreatedTimestamp and
        // CompletedTimestamp are recorded by Torridor.Data and echoed back on DTO writes.
        public bool Completed { get; set; }
        /// <summary>
        /// Set once on creation and not changed on later writes.
        /// </summary>
        public DateTime CreatedTimestamp { get; set; }
        /// <summary>Null until the todo is marked complete.</summary>
        public DateTime? CompletedTimestamp { get; set; }
    }
}
