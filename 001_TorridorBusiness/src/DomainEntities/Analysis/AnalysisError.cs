/*
 * Records one analysis message for a feature within an analysis, together with project, PES and ES
 * ids, affected ES ids and a checked flag. Occurrences starts at 1 for each new instance.
 */
using System;
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class AnalysisError : IAnalysisResult
    {
        public int Id { get; set; }

        public int FeatureId { get; set; }
        public AnalysisFeature Feature { get; set; }
        public string? Criteria { get; set; }

        
        public string Message { get; set; }
       
        public bool Checked { get; set; }
        public Guid? EsId { get; set; }

        public Guid[]? AffectedEsIds { get; set; }

        public int Occurrences { get; set; } = 1;
        public Guid ProjectId { get; set; }
        public Guid PesId { get; set; }
    }
}
