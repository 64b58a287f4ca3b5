using Torridor.Business.DTO.Criteria;

namespace Torridor.Business.Services
{
    public interface ICriteriaDictionary
    {
        Dictionary<string, string> CriteriaData { get; }
        List<CriteriaType> CriteriaTypes { get; }
        List<PlanningType> PlanningTypes { get; }
        string CriteriaUrl { get; }

        /// <summary>
        /// Load the engine before any of the lookups are used.
        /// </summary>
        Task InitializeEngine();
        bool IsCriteriaKnown(string criteria);

        /// <summary>
        /// Returns null when it cannot decide for the given criteria and cat.
        /// </summary>
        bool? IsPesCat(string criteria, string cat);
        SideScheme SideScheme(string criteria, string cat);

        /// <summary>
        /// False when either face geometry is present and not valid; a missing one counts as valid.
        /// </summary>
        bool GeomsValid(NetTopologySuite.Geometries.Geometry faceShape, NetTopologySuite.Geometries.Geometry crownShape);
    }
}
