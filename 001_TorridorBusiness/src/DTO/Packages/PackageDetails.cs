using Torridor.Business.DTO.Features;
using Torridor.Common.Units;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Packages
{
    /// <summary>
    /// DTO for project packages - per-site siting view between one SitedFeature
    /// and the EncumberedFeatures it has been analyzed against.
    /// </summary>
    public class PackageDetails
    {
        // --- Per-feature scalar summary ---
        public Guid? Id { get; set; }
        /// <summary>
        /// The name shown for the package.
        /// </summary>
        public string PackageName { get; set; }
        public List<string> Criteria { get; set; }

        // --- Detail payloads ---
        public FeatureDetails SitedFeature { get; set; }
        /// <summary>
        /// One sited feature is analyzed against many encumbered features.
        /// </summary>
        public IEnumerable<FeatureDetails> EncumberedFeatures { get; set; }
        public IEnumerable<EncumberanceInfo> PesEsEncumberances { get; set; }
        public IEnumerable<CalculationInfo> SitedFeaturePlanningResults { get; set; }
        public IEnumerable<CalculationInfo> SitedFeatureAnalysisResults { get; set; }
        /// <summary>
        /// The results of the analysis run in the reverse direction.
        /// </summary>
        public IEnumerable<CalculationInfo> ReverseAnalysisResults { get; set; }

        // --- Staleness ---
        /// <summary>
        /// Criteria whose results carry any outdated row.
        /// </summary>
        public List<string> StaleCriteria { get; set; } = new List<string>();

        // --- Per-face visual signals ---
        /// <summary>
        /// Sides of faces that have no calculation row covering them.
        /// </summary>
        public List<UncoveredSide> UncoveredSides { get; set; } = new List<UncoveredSide>();

        /// <summary>
        /// Feature face ids that participate in at least one analyzed row.
        /// </summary>
        public List<Guid> AnalyzedFaceIds { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// One uncovered side of a feature face.
    /// </summary>
    public class UncoveredSide
    {
        public Guid FeatureId { get; set; }
        public string FeatureName { get; set; }
        public string Criteria { get; set; }
        /// <summary>
        /// The segment number and SideName identify the side of the face that no row covers.
        /// </summary>
        public int Segment { get; set; }
        public string SideName { get; set; }
    }
}
