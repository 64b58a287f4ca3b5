/*
 * Carries the editable text metadata of a project as nullable strings, with a shared length
 * constant.
 */
namespace Torridor.Business.DTO.Projects;

public class ProjectMetadataDto
{
    /// <summary>
    /// Only declared here; this type itself neither truncates nor rejects longer values.
    /// </summary>
    public const int ProjectMetadataMaxLength = 255;

    public string? Name { get; set; }
    public string? InstallationName { get; set; }
    public string? ProjectLocation { get; set; }
    public string? Organization { get; set; }
    public string? InstallationDescription { get; set; }
    public string? SubmittalContactName { get; set; }
    public string? SubmittalContactTitle { get; set; }
    public string? SubmittalContactPhone { get; set; }
    public string? SubmittalContactEmail { get; set; }
    public string? SubmittalMailingAddress { get; set; }
}
