using Torridor.Business.DomainEntities.Projects;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DomainEntities.Facilities;

/// <summary>
/// A named, project-wide geometry template that relative-spec facilities bind to.
/// Kind- and spec-agnostic from the server's side: the spec format is a contract between
/// the Torridor client and Torridor.Common, and never changes casually.
/// </summary>
public class Layout : Versionable
{
    /// <summary>
    /// Upper bound on Name length.
    /// </summary>
    public const int NameMaxLength = 200;

    /// <summary>The layout kinds recognized by this server version; extends as kinds ship.</summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "grid", "template", "blaha", "path",
    };

    /// <summary>
    /// Layouts are project-wide; each belongs to one project.
    /// </summary>
    public Guid HostProjectId { get; set; }

    public Project HostProject { get; set; }

    /// <summary>
    /// Expected to be one of Kinds; comparison is ordinal and case-sensitive.
    /// </summary>
    public string Kind { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Spec text, kept verbatim and not parsed by the server.
    /// </summary>
    public string Spec { get; set; }
}
