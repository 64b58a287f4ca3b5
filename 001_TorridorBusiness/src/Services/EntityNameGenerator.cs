/*
 * Builds and recognises bracketed name templates and produces the next free numbered name for a
 * new entity among its siblings. Each GetNextEntityName overload reduces its input to a set of
 * non-null sibling names and hands it to the ICollection overload, which counts upward from 1
 * until the formatted name is unused.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torridor.Business.Services
{
    /// <inheritdoc />
    public class EntityNameGenerator : IEntityNameGenerator
    {
        /// <inheritdoc />
        public string CreateNameTemplate(string NameToken)
        {
            // Wraps the token in square brackets, so "Pipe" becomes "[Pipe]"; IsEntityNameTemplate
            // strips them back off.
            return $"[{NameToken}]";
        }

        /// <inheritdoc />
        public bool IsEntityNameTemplate(string TemplateName, out string NameToken)
        {
            if (string.IsNullOrEmpty(TemplateName))
            {
                NameToken = string.Empty;
                return false;
            }

            if (!TemplateName.StartsWith("["))
            {
                NameToken = string.Empty;
                return false;
            }

            if (!TemplateName.EndsWith("]"))
            {
                NameToken = string.Empty;
                return false;
            }

            // Drops the first and last characters, so "[Pipe]" yields "Pipe", and "[]" yields an
            // empty token while still returning true.
            NameToken = TemplateName.Substring(1, TemplateName.Length - 2);
            return true;
        }

        /// <inheritdoc />
        public string GetNextEntityName<T>(string NameToken,
                                           IQueryable<T> SiblingEntities,
                                           Func<T, string> GetEntityName,
                                           string NumberFormat = "000")
        {
            // The query is materialised before projecting, so GetEntityName runs in memory rather
            // than being translated by the query provider.
            var names = SiblingEntities.ToList()
                                       .Select(e => GetEntityName(e))
                                       .Where(n => n != null)
                                       .ToHashSet();

            return GetNextEntityName(NameToken, names, NumberFormat);
        }

        /// <inheritdoc />
        public string GetNextEntityName(string NameToken,
                                        IOrderedQueryable<string> SiblingEntityNames,
                                        string NumberFormat = "000")
        {
            var names = SiblingEntityNames.Where(n => n != null)
                                          .ToList()
                                          .ToHashSet();

            return GetNextEntityName(NameToken, names, NumberFormat);
        }

        /// <inheritdoc />
        public string GetNextEntityName(string NameToken,
                                        ICollection<string> existingNames,
                                        string NumberFormat = "000")
        {
            // A collection that is already a set is used as is instead of being copied.
            var nameSet = existingNames as ISet<string> ?? existingNames.ToHashSet();

            var i = 0;
            string proposed;
            do
            {
                i += 1;
                // With format "000", token "Pipe" and existing names "Pipe 001" and "Pipe 003",
                // the loop tries "Pipe 001", then returns "Pipe 002"; numbering always restarts at
                // 1, so gaps are filled before higher numbers are used.
                proposed = $"{NameToken} {i.ToString(NumberFormat)}";
            } while (nameSet.Contains(proposed));

            return proposed;
        }
    }
}
