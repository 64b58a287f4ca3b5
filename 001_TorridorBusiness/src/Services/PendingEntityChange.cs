using System;
using System.Collections.Generic;

namespace Torridor.Business.Services;

/// <summary>
/// A pending change to a persisted entity for the dirty cache.
/// </summary>
/// <param name="Entity">The persisted domain entity.</param>
/// <param name="Kind">The kind of change.</param>
/// <param name="ModifiedProperties">Properties whose current value differs from
/// the saved value (EF <c>IsModified</c>); consumers panel-gate on this.</param>
/// <param name="OriginalValue">The value the property had before this panel's edits
/// (for revert); <c>null</c> when absent/unloaded.</param>
public record PendingEntityChange(
    object Entity,
    PendingChangeKind Kind,
    IReadOnlyCollection<string> ModifiedProperties,
    Func<string, object?> OriginalValue);
