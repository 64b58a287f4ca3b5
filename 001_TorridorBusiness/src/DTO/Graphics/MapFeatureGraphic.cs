/*
 * Defines map graphics that all derive from StringMapGraphic, which supplies an id and a shape as
 * a WKT string. Each subclass adds what it draws: a name, a PesId with Hzd and Exposure, an
 * exposure alone, a feature face index, or a tagged, labelled arc.
 */
namespace Torridor.Business.DTO.Graphics;

public class StringMapGraphic : IMapGraphic
{
    public Guid Id { get; set; }
    public string ShapeWkt { get; set; }
}

public class MapFeatureGraphic : StringMapGraphic
{
    public string Name { get; set; }
}

public class EsqdGraphic : StringMapGraphic
{
    public Guid PesId { get; set; }
    public string Hzd { get; set; }
    public string Exposure { get; set; }
}

public class EsqdGraphicUnion : StringMapGraphic
{
    public string Exposure { get; set; }
}

public class FaceGraphic : StringMapGraphic
{
    public Guid FeatureId { get; set; }
    public int Face { get; set; }
}

public class CustomArcGraphic : StringMapGraphic
{
    public Guid FeatureId { get; set; }
    public string Tag { get; set; }
    public string Label { get; set; }
}
