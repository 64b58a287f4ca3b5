/*
 * Represents one analysis request for a host project, with its status, request time and optional
 * start and end times. It also holds a SpatialOnly flag, default values, the criteria used and the
 * per-feature runs.
 */
using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class AnalysisSet 
    {
        /// <summary>
        /// Members take the implicit values 0 to 6 in declared order, so a new set's Status
        /// defaults to Pending.
        /// </summary>
        public enum AnalysisStatus
        {
            Pending,
            Queued,
            Active,
            Succeeded,
            Failed,
            Canceled,
            Canceling
        }

        public int Id { get; set; }
       
        public AnalysisStatus Status { get; set; }

       
        public DateTime RequestDate { get; set; }

        
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public bool SpatialOnly { get; set; }

        public Guid HostProjectId { get; set; }
        public Project HostProject { get; set; }




        public virtual List<AnalysisFeature> Features { get; set; }
        public virtual List<AnalysisCriteria> Criteria { get; set; }

        public AnalysisDefault AnalysisDefaultValues { get; set; }
    }
}
