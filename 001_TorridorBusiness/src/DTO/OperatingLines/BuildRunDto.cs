/*
 * Reports one operating-line build run for a project: its start and completion times, status,
 * error message, pair counts and the conflicts found. Each ConflictReportEntryDto ties a PES and
 * ES pair and criteria to a ConflictKind. It also lists the line ids on each side and records the
 * lines and value the conflict was resolved with, plus a review flag.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.OperatingLines;

namespace Torridor.Business.DTO.OperatingLines;

public class BuildRunDto : VersionableInfo
{
    public Guid ProjectId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public BuildRunStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public int PairsTotal { get; set; }
    /// <summary>
    /// Progress is PairsProcessed out of PairsTotal; for example, 30 of 120 is 25 percent.
    /// </summary>
    public int PairsProcessed { get; set; }
    public ConflictReportEntryDto[] Conflicts { get; set; }
    /// <summary>
    /// The explicit parameterless constructor chains to the VersionableInfo constructor.
    /// </summary>
    public BuildRunDto() : base() { }
}

public class ConflictReportEntryDto : VersionableInfo
{
    public Guid BuildRunId { get; set; }
    public Guid PesId { get; set; }
    public Guid EsId { get; set; }
    public string? Criteria { get; set; }
    public ConflictKind Kind { get; set; }
    public Guid[] PesLineIds { get; set; }
    public Guid[] EsLineIds { get; set; }
    public Guid ResolvedFromLineId { get; set; }
    public Guid ResolvedToLineId { get; set; }
    public string ResolvedValue { get; set; }
    public bool IsReviewed { get; set; }
    public ConflictReportEntryDto() : base() { }
}
