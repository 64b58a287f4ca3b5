/*
 * A DTO with a settable id and an optional parent id.
 */
namespace Torridor.Business.DTO
{
    public interface IVersionableInfo
    {
        Guid Id { get; set; }
        Guid? ParentId { get; set; }
    }
}
