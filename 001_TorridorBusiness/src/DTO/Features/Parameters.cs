/*
 * Holds search inputs: facility matching by names and layers, and feature search with filters, a
 * sort and an include option.
 */
namespace Torridor.Business.DTO.Features;

public class FacilityMatchParameters
{
    public Guid ProjectId { get; set; }
    public List<string>? FacilityNames { get; set; }
    public List<string>? LayerFilter { get; set; }
}

public class FeatureSearchParameters
{
    public Guid ProjectId { get; set; }
    public string? NameFilter { get; set; }
    public List<Guid>? LayerFilter { get; set; }
    public SortBy SortOrder { get; set; }
    public FeatureInclude Including { get; set; }

    /// <summary>
    /// Flags combine, for example Feature | Descending is 3 and Layer | Feature is 6, while None is
    /// 0.
    /// </summary>
    [Flags]
    public enum SortBy
    {
        None = 0,
        Descending = 1,
        Feature = 2,
        Layer = 4
    }
}
