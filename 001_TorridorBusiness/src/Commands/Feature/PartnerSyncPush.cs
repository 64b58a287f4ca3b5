using AutoMapper;
using Microsoft.Extensions.Logging;
using Torridor.Business.BO;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torridor.Business.Commands.Feature
{
    // Keeps the map live when an action mutated other (partner) features as a side effect:
    // after the commit, the touched partners that still exist in the project are re-sent
    // to clients.
    internal static class PartnerSyncPush
    {
        /// <summary>
        /// Never throws. Every failure is logged as a warning, because the data is already
        /// committed. A null or empty partner set does nothing.
        /// </summary>
        public static async Task NotifyPartnersSynced(
            INotificationService NotificationService,
            ITorridorRepository Repository,
            IFeatureEditService FeatureEditService,
            IMapper Mapper,
            ILogger Logger,
            string source,
            Guid HostProjectId,
            IReadOnlySet<Guid> partnerIds)
        {
            try
            {
                if (partnerIds == null || partnerIds.Count == 0)
                {
                    return;
                }

                // Safety valve: a request could touch a lot of partners.
                // Drop those graphs and let the client refetch the project instead.
                if (partnerIds.Count > UpdateFeaturesCommand.MaxPartnerPush)
                {
                    await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
                    return;
                }

                var ids = partnerIds.ToList();
                var relations = FeatureEditService.FeatureDetailRelations.ToArray();
                // The project filter drops partner ids that belong to other projects, as well as
                // rows that were deleted. Both end up in the unresolved list below.
                var partners = Repository.Get<DomainEntities.Facilities.MapFeature>(relations)
                    .Where(f => f.HostProjectId == HostProjectId && ids.Contains(f.Id))
                    .ToList();

                // Log (don't silently lose) partner ids that didn't resolve to an in-project
                // MapFeature, so they can be told apart from deleted partners.
                var unresolved = ids.Where(id => partners.All(p => p.Id != id)).ToList();
                if (unresolved.Any())
                {
                    Logger?.LogWarning(
                        "{Source}: dropped {Count} relationship partner id(s) not in project {ProjectId} from the FeaturesSynced push: {Ids}",
                        source, unresolved.Count, HostProjectId, string.Join(",", unresolved));
                }

                // If every partner row is gone, there is nothing to send.
                if (partners.Any())
                {
                    // Only partners that resolved are mapped and sent, using the relations that
                    // FeatureEditService declares for feature details.
                    var details = Mapper.Map<IEnumerable<DTO.Features.FeatureDetails>>(partners).ToList();
                    await NotificationService.NotifyFeaturesSynced(HostProjectId, details);
                }
            }
            catch (Exception e)
            {
                // Post-commit push is lossy by design: data is already committed.
                Logger?.LogWarning(e, "{Source}: post-commit partner re-push failed for project {ProjectId}",
                    source, HostProjectId);
            }
        }
    }
}
