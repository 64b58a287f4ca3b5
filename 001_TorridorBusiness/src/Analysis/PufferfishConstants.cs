/*
 * Route strings for calculation and criteria requests and a default code, kept as assignable
 * static fields rather than constants.
 */
namespace Torridor.Business.Analysis;

public static class PufferfishConstants
{
	public static string MassCalculation = "calculate/mass";
	public static string SearchDistance = "calculate/analysisdistance";
	public static string CriteriaListRoute = "criteria/list";
	/// <summary>
	/// Ends in a query key, so the criteria ID must be appended.
	/// </summary>
	public static string PlanningTypesRoute = "criteria/planningtypes?critID=";
	public static string FullDictionaryRoute = "criteria/definition?critID=";

	public static string DefaultUnrelatedCode = "unrelated";
}
