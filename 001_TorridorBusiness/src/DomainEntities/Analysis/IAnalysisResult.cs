/*
 * Ties a result's integer id and feature id to a project and a PesId.
 */
namespace Torridor.Business.DomainEntities.Analysis
{
    public interface IAnalysisResult
    {
        int Id { get; set; }
        int FeatureId { get; set; }
        Guid ProjectId { get; set; }
        Guid PesId { get; set; }
    }
}
