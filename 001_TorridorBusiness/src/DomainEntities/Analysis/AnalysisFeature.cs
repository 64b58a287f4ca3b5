/*
 * Tracks one map feature's run inside an analysis set: its optional start and finish times, plus
 * the errors, encumbrance results and PES/ES calculation results produced for it. Both dates stay
 * null until they are set.
 */
using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class AnalysisFeature
    {

        public int Id { get; set; }

        public DateTime? FinishedDate { get; set; }

        public DateTime? StartedDate { get; set; }

        public int AnalysisSetId { get; set; }
        public AnalysisSet AnalysisSet { get; set; }



        public Guid FeatureId { get; set; } 
        public Facilities.MapFeature Feature { get; set; }

        public virtual List<AnalysisError> AnalysisErrors { get; set; }
        public virtual List<EncumberanceResult> EncumberanceResults { get; set; }
        public virtual List<PesEsCalculationResult> PesEsResults { get; set; }


    }
}
