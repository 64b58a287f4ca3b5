using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

internal sealed partial class FeatureMerge
{
    // Rows with an empty Id are left out: rows minted by different clients with
    // an empty Id must never be conflated by a dictionary lookup.
    private static Dictionary<Guid, T> ById<T>(IEnumerable<T>? rows) where T : VersionableInfo =>
        (rows ?? []).Where(r => !r.Id.IsEmpty()).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
    private static bool RelationEqual(RowValue? x, RowValue? y) =>
        (x is null) == (y is null) && x?.Content == y?.Content;
}
