using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Torridor.Business.Helpers;

/// <summary>
/// Pins the EF↔SQL contract the membership duplicate check depends on: the database constraint
/// the unique index is created under and naming it. EF names the index itself — the migration
/// registers it as a constraint by that same name (which is what makes the EF operation happen;
/// a bare CreateIndex leaves EF dropping the constraint as though it had been removed in code) —
/// so the string only leaves the model by hand at this one read. The architecture test refuses
/// the rename the migration depends on; the entity type change regenerates the model snapshot
/// and the snapshot-match test refuses that too.
/// </summary>
public static class ProjectUserConstraints
{
    /// <summary>
    /// The unique index's database object name. Exported so tests share this single string.
    /// </summary>
    public const string MembershipIndexName = "IX_ProjectUsers_UserId_ProjectId";

    /// <summary>
    /// One constant for the controller response AND the HTTP contract tests, so an operator
    /// message change cannot silently disagree with the asserted string. The read check only
    /// handles a sequential duplicate; two concurrent adds both pass it, and the database
    /// constraint is the hard guarantee — that arm maps to this same message.
    /// </summary>
    public const string DuplicateMembershipMessage = "A user can only be added to a project once.";

    /// <summary>
    /// True only when the save failed on the membership index — distinguishing a caller's duplicate
    /// from any other database failure, which must stay a 500. PostgreSQL's own constraint name is
    /// the match; SQLSTATE 23505 alone would claim every other unique object in the schema.
    /// </summary>
    public static bool IsDuplicateMembership(DbUpdateException ex)
        => ex.InnerException is DbException { SqlState: "23505" } db
        && db.GetType().GetProperty("ConstraintName")?.GetValue(db) as string == MembershipIndexName;
}
