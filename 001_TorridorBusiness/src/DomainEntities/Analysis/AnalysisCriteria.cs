/*
 * A persisted criteria string that belongs to one analysis set through AnalysisSetId and its
 * navigation property.
 */
namespace Torridor.Business.DomainEntities.Analysis
{
    public class AnalysisCriteria
    {

        public int Id { get; set; }
      

        
        public string Criteria { get; set; }

       

        public int AnalysisSetId { get; set; }
        public AnalysisSet AnalysisSet { get; set; }
    }
}
