/*
 * Gathers the operating-line editor state for a project: lines, cells, feature assignments and the
 * last build run, which may be null. It also defines the requests that upsert lines or cells,
 * assign features to lines, mark a conflict reviewed, or scope a call to a project.
 */
namespace Torridor.Business.DTO.OperatingLines;

public class OperatingLineEditorState
{
    public Guid ProjectId { get; set; }
    public List<OperatingLineDto> Lines { get; set; }
    public List<OperatingLineCellDto> Cells { get; set; }
    public List<FeatureOperatingLineAssignmentDto> Assignments { get; set; }
    public BuildRunDto? LastBuildRun { get; set; }
}

public class UpsertOperatingLinesRequest
{
    public Guid ProjectId { get; set; }
    public List<OperatingLineDto> Lines { get; set; }
}

public class UpsertOperatingLineCellsRequest
{
    public Guid ProjectId { get; set; }
    public List<OperatingLineCellDto> Cells { get; set; }
}

public class AssignFeatureOperatingLinesRequest
{
    public Guid ProjectId { get; set; }
    public List<FeatureOperatingLineAssignmentDto> Assignments { get; set; }
}

/// <summary>
/// Carries only the flag and no conflict id.
/// </summary>
public class SetConflictReviewedRequest
{
    public bool Reviewed { get; set; }
}

public class ProjectScopedRequest
{
    public Guid ProjectId { get; set; }
}
