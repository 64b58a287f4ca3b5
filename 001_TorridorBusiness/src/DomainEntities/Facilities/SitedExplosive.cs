/*
 * A versioned explosive entry placed on one PES feature, with a name, display name and optional
 * criteria. It owns its attributes and the PES/ES and planning calculation results computed for
 * it.
 */
using Torridor.Business.DomainEntities.Analysis;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Facilities;

namespace Torridor.Business.DomainEntities.Facilities
{
    public class SitedExplosive: Versionable
    {
        public SitedExplosive()
        {

        }

        public MapFeature Pes { get; set; }
        public Guid PesId { get; set; }
        public string? Criteria { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }

        public virtual List<ExplosiveAttribute> Attributes { get; set; }
        public virtual List<PesEsCalculationResult> PesEsCalculationResults { get; set; }
        public virtual List<PlanningCalculationResult> PlanningCalculationResults { get; set; }
    }
}
