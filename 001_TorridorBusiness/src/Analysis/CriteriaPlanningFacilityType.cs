/*
 * Pairs a criteria string with a type code; either may be null.
 */
namespace Torridor.Business.Analysis
{
    public class CriteriaPlanningFacilityType
    {
        public string? Criteria { get; set; }
        public string? TypeCode { get; set; }
    }
}
