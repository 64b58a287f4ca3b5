/*
 * Carries a project's decoration styles string, with a size constant.
 */
namespace Torridor.Business.DTO.Projects;

public class ProjectDecorationStylesDto
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes.
    /// </summary>
    public const int DecorationStylesMaxBytes = 64 * 1024;

    public string? DecorationStyles { get; set; }
}
