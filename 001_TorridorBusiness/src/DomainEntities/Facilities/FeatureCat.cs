/*
 * Holds one Cat value attached to a map feature, with the criteria it applies under and optional
 * justification and notes.
 */
using System;

namespace Torridor.Business.DomainEntities.Facilities
{
    public class FeatureCat : Versionable
    {
        public string Cat { get; set; }
        public string Criteria { get; set; }
        public string? Justification { get; set; }
        public string? Notes { get; set; }

        public MapFeature? HostFeature { get; set; }
        public Guid HostFeatureId { get; set; }
    }
}
