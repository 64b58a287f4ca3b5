/*
 * Models criteria types, planning types, distance calculations and a calculation result. A
 * Calculation holds the actual distance in feet and in metres and a list of PesEs entries. Each
 * entry pairs a pes and an es Feature with default values, a barricade flag, the explosives
 * involved and any errors. Each explosive carries its weights and its per-exposure results.
 * Property names are lowercase or snake_case, so renaming one changes the name that any name-based
 * serializer reads or writes.
 */
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DTO.Criteria;

public class CriteriaType
{
    public string? id { get; set; }
    public string? displayName { get; set; }
    public string? description { get; set; }
}

public class PlanningType
{
    public string? criteria { get; set; }
    public string? type_code { get; set; }
    public string? exposure_type { get; set; }
}

public class DistanceCalculation
{
    public string? critID { get; set; }
    /// <summary>
    /// neq is a plain float and is 0 when unset, while resultValue is nullable, so a distance
    /// calculation can carry no result value at all.
    /// </summary>
    public float neq { get; set; }
    public string? resultUnits { get; set; }
    public float? resultValue { get; set; }
}

public class Calculation
{
    public string? id { get; set; }
    public string? clientId { get; set; }
    /// <summary>
    /// Both units are kept side by side, and nothing here keeps act_dist_ft and act_dist_m in step
    /// with each other.
    /// </summary>
    public float act_dist_ft { get; set; }
    public float act_dist_m { get; set; }
    public List<PesEs>? analysis { get; set; }
}

public class PesEs
{
    public string? critID { get; set; }
    public AnalysisDefault? defaultValues { get; set; }
    public Feature? pes { get; set; }
    public Feature? es { get; set; }
    public string? related_code { get; set; }
    public bool is_barricaded { get; set; }
    public List<Explosive>? explosives { get; set; }
    public List<Cause>? errors { get; set; }
}

public class Attribute
{
    public string id { get; set; }
    public string value { get; set; }
}

public class Cause
{
    public string? name { get; set; }
    public string? message { get; set; }
    public int status { get; set; }
    /// <summary>
    /// Causes nest recursively, so one error can hold a whole tree of underlying causes; a null or
    /// empty array ends a branch.
    /// </summary>
    public Cause[]? cause { get; set; }
}

public class Explosive
{
    public string id { get; set; }
    public string clientId { get; set; }
    public string displayName { get; set; }
    public List<Weight> weights { get; set; }
    public List<Result> results { get; set; }
}

public class Feature
{
    public string type_code { get; set; }
    public string analysis_code { get; set; }
    public string[] analysisPath { get; set; }
    public int segment { get; set; }
    /// <summary>
    /// Names this namespace's Attribute explicitly, keeping it apart from System.Attribute.
    /// </summary>
    public List<DTO.Criteria.Attribute> attributes { get; set; }
}

public class Result
{
    public string id { get; set; }
    public string exposure_type { get; set; }
    public string displayName { get; set; }
    public string value { get; set; }
    /// <summary>
    /// The violation flag belongs to each single result, so one explosive can have some violating
    /// and some passing exposures.
    /// </summary>
    public bool is_violation { get; set; }
    public string[] analysisPath { get; set; }
    public string[] criteriaPath { get; set; }
    public string units { get; set; }
    public string? governingCriteria { get; set; }
    public string? criteriaVersion { get; set; }
}

public class Weight
{
    public string id { get; set; }
    public string value { get; set; }
}
