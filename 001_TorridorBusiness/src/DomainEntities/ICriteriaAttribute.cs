/*
 * A nullable criteria, name and value string triple.
 */
namespace Torridor.Business.DomainEntities
{
    public interface ICriteriaAttribute
    {
        string? Criteria { get; set; }
        string? Name { get; set; }
        string? Value { get; set; }
    }
}
