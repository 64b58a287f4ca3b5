using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Features;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Projects
{
    /// <summary>
    /// A whole project with its features, layouts, decorations, drawings, to-dos, operating lines
    /// and placement analyses, used for export and import.
    /// </summary>
    public class ProjectSnapshot
    {
        /// <summary>
        /// Nullable, so snapshots written without a schema version can still be read.
        /// </summary>
        public int? SchemaVersion { get; set; }
        public ProjectDetailsDto Project { get; set; }
        public List<FeatureDetails> Features { get; set; }
        public List<LayoutDetails> Layouts { get; set; }
        public List<DecorationInfo> Decorations { get; set; }
        public List<DrawingInfo> Drawings { get; set; }
        public List<TodoItemInfo> TodoItems { get; set; }
        /// <summary>
        /// The cells refer to the lines by FromId and ToId, so both lists have to travel together.
        /// </summary>
        public List<Torridor.Business.DTO.OperatingLines.OperatingLineDto> OperatingLines { get; set; }
        public List<Torridor.Business.DTO.OperatingLines.OperatingLineCellDto> OperatingLineCells { get; set; }
        public List<PlacementAnalysisSnapshot> PlacementAnalyses { get; set; }
    }

    /// <summary>
    /// Result of a snapshot import: the freshly created project id plus
    /// any non-fatal warnings raised while importing.
    /// </summary>
    public class SnapshotImportResult
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Starts empty, so a clean import returns [] rather than null.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// One placement analysis bundled with its placement feature, for
    /// snapshot/restore purposes.
    /// </summary>
    public class PlacementAnalysisSnapshot
    {
        /// <summary>
        /// Each analysis is kept together with its placement feature, because the feature points
        /// back to it through PlacementAnalysisSetId.
        /// </summary>
        public Torridor.Business.DTO.PlacementAnalysis.PlacementAnalysisInfo Analysis { get; set; }
        public Torridor.Business.DTO.PlacementAnalysis.PlacementFeatureInfo PlacementFeature { get; set; }
    }
}
