using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using System;

namespace Torridor.Business.DTO.Projects;

/// <summary>
/// One row in the per-project "Access Requests" table (both the share-tab view shown to
/// collaborators and the global Administration Requests view). Carries everything either
/// list needs — the global view uses the ProjectId/ProjectName/ProjectStatus fields
/// to label each row with its source project, while the per-project tab ignores them.
/// </summary>
public class ProjectAccessRequestInfo
{
    /// <summary>
    /// Null for a request that has not been saved yet.
    /// </summary>
    public Guid?                            Id                       { get; set; }
    public string?                          UserMemo                 { get; set; }
    public DateTime                         SubmittedTimestamp       { get; set; }
    public ProjectAccessRequest.RequestStatus Status                 { get; set; }
    public string?                          AdminMemo                { get; set; }
    public string?                          AdministeredBy           { get; set; }
    /// <summary>
    /// This is not nullable, so a request that was never administered holds DateTime.MinValue.
    /// </summary>
    public DateTime                         AdministeredTimestamp    { get; set; }
    public ProjectRole                      InitialRole              { get; set; }
    public Guid?                            UserId                   { get; set; }
    public string?                          UserName                 { get; set; }
    public string?                          UserEmail                { get; set; }
    public string?                          UserOrganizationName     { get; set; }
    /// <summary>
    /// This holds the share token, so it must be removed wherever
    /// ProjectDetailsDto.WithoutSharingDetails is relied on to hide it.
    /// </summary>
    public string?                          ShareToken               { get; set; }
    public string?                          ShareMemo                { get; set; }
    /// <summary>
    /// This is not nullable, while AdministrableRequestInfo.ShareExpires is; a project with no
    /// expiry shows DateTime.MinValue here.
    /// </summary>
    public DateTime                         ShareExpires             { get; set; }
    public string?                          ProjectName              { get; set; }
    /// <summary>
    /// This duplicates AdministrableRequestInfo.ProjectId when the row is wrapped there.
    /// </summary>
    public Guid                             ProjectId                { get; set; }
    public ProjectRole                      Role                     { get; set; }
    public ProjectState                     ProjectStatus            { get; set; }
}

/// <summary>
/// One row in the cross-project Administration Requests table — wraps a single access
/// request together with the project that owns it. The project's <c>ShareExpires</c>
/// is also carried here.
/// </summary>
public class AdministrableRequestInfo
{
    /// <summary>
    /// The request also carries project fields of its own; ProjectId here is the owning project.
    /// </summary>
    public ProjectAccessRequestInfo Request     { get; set; }
    public Guid                     ProjectId   { get; set; }
    public string?                  ProjectName { get; set; }
    /// <summary>
    /// Null when the project has no share expiry set.
    /// </summary>
    public DateTime?                ShareExpires{ get; set; }
}
