/*
 * Builds entity names from a name token: either a template name or the next numbered name after
 * the sibling names, with a number format that defaults to "000". IsEntityNameTemplate reports
 * whether a name is a template and gives back its token.
 */
namespace Torridor.Business.Services
{
    public interface IEntityNameGenerator
    {
        string CreateNameTemplate(string NameToken);
        string GetNextEntityName(string NameToken, IOrderedQueryable<string> SiblingEntityNames, string NumberFormat = "000");
        string GetNextEntityName<T>(string NameToken, IQueryable<T> SiblingEntities, Func<T, string> GetEntityName, string NumberFormat = "000");
        string GetNextEntityName(string NameToken, ICollection<string> existingNames, string NumberFormat = "000");
        bool IsEntityNameTemplate(string TemplateName, out string NameToken);
    }
}
