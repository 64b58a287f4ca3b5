/*
 * An entity with an id, an optional parent id and an integer Index.
 */
namespace Torridor.Business.DomainEntities
{
    public interface IVersionable
    {
        Guid Id { get; set; }
        Guid? ParentId { get; set; }

        int Index { get; set; }
    }
}
