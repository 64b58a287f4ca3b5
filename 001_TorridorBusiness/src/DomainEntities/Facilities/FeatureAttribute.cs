/*
 * A versioned name, value and criteria entry on one map feature. FeatureAttributeNames holds the
 * reserved attribute name used for a feature's type.
 */
using System;

namespace Torridor.Business.DomainEntities.Facilities
{
    public class FeatureAttribute : Versionable, ICriteriaAttribute
    {
        public class FeatureAttributeNames
        {
            public const string FeatureType = "FeatureType";
        }

        public FeatureAttribute()
        {

        }

        public string Criteria { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public MapFeature HostFeature { get; set; }
        public Guid HostFeatureId { get; set; }
    }
}
