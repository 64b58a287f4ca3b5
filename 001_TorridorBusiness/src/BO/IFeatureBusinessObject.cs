using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Bulk;
using Torridor.Business.DTO.Features;

namespace Torridor.Business.BO;

/// <summary>
/// Defines feature business object operations.
/// </summary>
public interface IFeatureBusinessObject
{
    /// <summary>
    /// Gets a default feature, based on project settings
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <returns>A feature info structure containing the default shape and type</returns>
    Task<FeatureInfo> Default ( Guid HostProjectId );

    /// <summary>
    /// Gets features from IDs
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="FeatureId">A list of feature ids</param>
    /// <returns>The list of features</returns>
    Task<IEnumerable<FeatureDetails>> Get ( Guid HostProjectId, IEnumerable<Guid> FeatureId );

    /// <summary>
    /// Deletes features from the project
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="FeatureIds">The collection of feature IDs to delete</param>
    /// <param name="notify">When true, broadcasts a notification with remaining ED warnings. Default true.</param>
    /// <returns>The IDs of features that failed deletion (violated restrict constraints)</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<IReadOnlySet<Guid>> Delete(Guid HostProjectId, IEnumerable<Guid> FeatureIds, bool notify = true);

    /// <summary>
    /// Creates new features in the project
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="templates">A list of feature details to update</param>
    /// <param name="restoring">Use true when restoring a feature from the undo/redo stacks</param>
    /// <param name="notify">When true, broadcasts a notification with ED warnings. Default true.</param>
    /// <returns>The collection of created <see cref="FeatureInfo"/> structures and any feature ids that failed saving.</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<FeatureUpdateResult> Add(Guid HostProjectId, IEnumerable<FeatureDetails> templates, bool restoring = false, bool notify = true);

    /// <summary>
    /// Updates features in the project
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="templates">A list of feature details to update</param>
    /// <param name="restoring">Use true when restoring a feature from the undo/redo stacks</param>
    /// <param name="storedState">If true, templates currently represent an 'old' state; swap prop's new/old values and set as *not* an ED</param>
    /// <returns>The collection of updated <see cref="FeatureInfo"/> structures and any feature ids that failed saving.</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<FeatureUpdateResult> Update(Guid HostProjectId, IEnumerable<FeatureDetails> templates, bool restoring = false, bool storedState = false);

    /// <summary>
    /// Gets dashboard details for a feature
    /// </summary>
    /// <param name="FeatureId">The feature ID</param>
    /// <returns>An <see cref="FeatureDash"/> structure containing the feature details</returns>
    Task<FeatureDash> GetDash ( Guid FeatureId );

    /// <summary>
    /// Gets sitemap information for the specified layout.
    /// </summary>
    /// <param name="HostProjectId">The host project id.</param>
    /// <param name="LayoutId">The layout id.</param>
    /// <returns>The layout details.</returns>
    LayoutDetails GetLayout ( Guid HostProjectId, Guid LayoutId );

    /// <summary>
    /// Lists all sitemaps in the project
    /// </summary>
    /// <param name="HostProjectId">The project ID</param>
    /// <returns>A list of saved project sitemap titles and IDs</returns>
    List<LayoutListItem> ListLayouts ( Guid HostProjectId );

    /// <summary>
    /// Searches features within the given project.
    /// </summary>
    /// <param name="SearchParams">The search parameters</param>
    /// <param name="Page">The page index, zero-based.</param>
    /// <param name="PageSize">The number of items within each page.</param>
    /// <returns>A collection of features that match the search criteria, with pagination information.</returns>
    SearchResult<FeatureDetails> SearchFeatures ( FeatureSearchParameters SearchParams, int? Page, int? PageSize );
}
