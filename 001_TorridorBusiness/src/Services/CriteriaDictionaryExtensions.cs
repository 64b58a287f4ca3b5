/*
 * Collapses per-cat answers from a criteria dictionary into one Pes verdict, plus a yes/no gate
 * built on that verdict.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.Services;

/// <summary>Extension methods over <see cref="ICriteriaDictionary"/>.</summary>
public static class CriteriaDictionaryExtensions
{
    public static PesVerdict EvaluatePes(this ICriteriaDictionary? dictionary, string? criteria, IEnumerable<string> catsForCriteria)
    {
        // A null dictionary, or blank or unknown criteria, stops here before any cat is asked.
        if (dictionary is null || string.IsNullOrWhiteSpace(criteria) || !dictionary.IsCriteriaKnown(criteria))
            return PesVerdict.UnknownCriteria;

        var verdicts = (catsForCriteria ?? Enumerable.Empty<string>())
            .Select(cat => dictionary.IsPesCat(criteria!, cat))
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        // Cats with no answer were dropped above. If none are left the verdict is UnknownCat;
        // otherwise one true answer is enough for Pes.
        if (verdicts.Count == 0)
            return PesVerdict.UnknownCat;

        return verdicts.Any(v => v) ? PesVerdict.Pes : PesVerdict.NotPes;
    }

    /// <summary>
    /// Unknown verdicts pass, and only a definite NotPes returns false.
    /// </summary>
    public static bool CanActAsPes(this ICriteriaDictionary? dictionary, string? criteria, IEnumerable<string> catsForCriteria)
        => EvaluatePes(dictionary, criteria, catsForCriteria) != PesVerdict.NotPes;
}
