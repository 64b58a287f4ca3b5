/*
 * Holds a selectable shape with an optional dimension line and dimension text, each with an
 * optional integer position.
 */
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Analysis
{
    public interface IDimensionable
    {
        int Id { get; set; }
        bool Selected { get; set; }
        Geometry? Shape { get; set; }
        Geometry? DimensionLine { get; set; }
        int? DimensionLinePosition { get; set; }
        string? DimensionText { get; set; }
        int? DimensionTextPosition { get; set; }

    }
}
