/*
 * Declares weight units that convert values to and from pounds and kilograms, both as numbers and
 * as command strings wrapped around a caller-supplied value token.
 */
namespace Torridor.Common.Units
{
    public interface IWeightUnitOfMeasure : IUnitOfMeasure
    {
        string GetToPoundsCommand(string UnitValueToken);
        string GetFromPoundsCommand(string PoundValueToken);

        string GetToKilogramsCommand(string UnitValueToken);
        string GetFromKilogramsCommand(string KilogramValueToken);

        double GetValue(IWeightUnitOfMeasure SourceUnits, double Value);
        /// <summary>
        /// Same conversion as GetValue, but it returns a command string built from the token
        /// instead of a number.
        /// </summary>
        string GetValueCommand(IWeightUnitOfMeasure SourceUnits, string SourceValueToken);

        double ToPounds(double UnitValue);
        double FromPounds(double PoundValue);

        double ToKilograms(double UnitValue);
        double FromKilograms(double KilogramValue);

        string UnitFullName { get; }
    }
}
