/*
 * A versioned name/value pair attached to one sited explosive through HostExposiveId and its
 * navigation property.
 */
using System;

namespace Torridor.Business.DomainEntities.Facilities
{
    public class ExplosiveAttribute:Versionable
    {
        public ExplosiveAttribute()
        {

        }

        public string Name { get; set; }
        public string Value { get; set; }

        public SitedExplosive HostExposive { get; set; }
        public Guid HostExposiveId { get; set; }
    }
}
