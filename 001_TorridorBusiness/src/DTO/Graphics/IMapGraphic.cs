/*
 * A map graphic with a read-only id and an optional shape string, ShapeWkt.
 */
namespace Torridor.Business.DTO.Graphics
{
    public interface IMapGraphic
    {
        Guid Id { get; }
        string? ShapeWkt { get; }
    }
}
