using Torridor.Business.DomainEntities;

namespace Torridor.Business.DTO.Users;

public class UserProjectInfo
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = null!;
    public string Description { get; set; } = null!;
    public string? ProjectLocation { get; set; }
    public string? InstallationName { get; set; }
    public string? InstallationDescription { get; set; }
    public string? Organization { get; set; }

    // === Submittal-package contact. May be null on a project added before the
    // packaging contract: clients must prompt for it then, never assume values.
    public string? SubmittalContactName { get; set; }
    public string? SubmittalContactTitle { get; set; }
    public string? SubmittalContactPhone { get; set; }
    public string? SubmittalContactEmail { get; set; }
    public string? SubmittalMailingAddress { get; set; }
    /// <summary>
    /// Role and ProjectStatus take their enum's zero value if never assigned.
    /// </summary>
    public ProjectRole Role { get; set; }
    public ProjectState ProjectStatus { get; set; }
    public DateTime? DateCreated { get; set; }
    /// <summary>
    /// Both dates are nullable, so clients must handle a missing value.
    /// </summary>
    public DateTime? LastOpened { get; set; }
}
