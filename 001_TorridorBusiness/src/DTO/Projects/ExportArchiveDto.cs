using Torridor.Business.DomainEntities;

namespace Torridor.Business.DTO.Projects;

/// <summary>
/// Request body for the archive export. Tells the server which subset of a user's
/// projects to include in the downloaded archive.
/// </summary>
public class ExportArchiveRequest
{
    /// <summary>
    /// When true, includes Deleted and Archived revisions in addition to Active ones.
    /// </summary>
    public bool IncludeArchived { get; set; }

    /// <summary>
    /// Explicit subset of revision IDs to export. Null or empty means "export every
    /// project (subject to IncludeArchived)."
    /// </summary>
    public List<Guid>? ProjectIds { get; set; }
}

/// <summary>
/// First line of every archive produced by the export stream. Lists the bundled
/// projects so a consumer can show progress before unpacking the project lines.
/// </summary>
public class ArchiveManifest
{
    /// <summary>
    /// Format and FormatVersion default to "torridor-archive" and 2, so readers can reject archives
    /// they do not understand.
    /// </summary>
    public DateTime ExportedOn { get; set; }
    public string? TorridorVersion { get; set; }
    public string? SourceHost { get; set; }
    public string Format { get; set; } = "torridor-archive";
    public int FormatVersion { get; set; } = 2;

    /// <summary>
    /// 1-indexed list of projects bundled in this archive. Empty when the user has
    /// no projects matching the requested filter.
    /// </summary>
    public List<ArchiveProjectEntry> Projects { get; set; } = new();
}

/// <summary>
/// One row in <see cref="ArchiveManifest.Projects"/>.
/// </summary>
public class ArchiveProjectEntry
{
    /// <summary>
    /// 1-based position, matched by ArchiveErrorLine.Index and ArchiveFooter.Failed. For example, 3
    /// is the third project line.
    /// </summary>
    public int Index { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? InstallationName { get; set; }
    public string? ProjectLocation { get; set; }
    public string? Organization { get; set; }
    public ProjectState Status { get; set; }
    public DateTime DateCreated { get; set; }
    public int FeatureCount { get; set; }
}

/// <summary>
/// Per-project error marker, written in place of a project whose snapshot
/// could not be exported.
/// </summary>
public class ArchiveErrorLine
{
    /// <summary>
    /// This has the same 1-based Index as the manifest entry it replaces.
    /// </summary>
    public int Index { get; set; }
    public string? Message { get; set; }

    /// <summary>Always true — distinguishes this line from a project snapshot line,
    /// which carries no Error field.</summary>
    public bool Error { get; set; } = true;
}

/// <summary>
/// Last line of every archive. The <see cref="End"/> flag distinguishes it from a
/// project snapshot line (which has no End field).
/// </summary>
public class ArchiveFooter
{
    /// <summary>
    /// The number of projects in the archive. Together with Failed, it shows how many lines were
    /// written as snapshots.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Defaults to true; readers detect the footer by this field being present.
    /// </summary>
    public bool End { get; set; } = true;

    /// <summary>
    /// 1-based indices of project lines that failed at export and were skipped
    /// (matching an earlier "Error" line in the archive).
    /// </summary>
    public List<int> Failed { get; set; } = new();
}
