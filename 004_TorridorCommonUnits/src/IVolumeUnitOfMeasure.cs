/*
 * Declares volume units that convert values to and from cubic feet and cubic meters, both as
 * numbers and as command strings wrapped around a caller-supplied value token.
 */
namespace Torridor.Common.Units
{
    public interface IVolumeUnitOfMeasure : IUnitOfMeasure
    {
        string GetToCubicFeetCommand(string UnitValueToken);
        string GetFromCubicFeetCommand(string CubicFeetValueToken);

        string GetToCubicMetersCommand(string UnitValueToken);
        string GetFromCubicMetersCommand(string CubicMeterValueToken);

        double GetValue(IVolumeUnitOfMeasure SourceUnits, double Value);
        /// <summary>
        /// Same conversion as GetValue, but it returns a command string built from the token
        /// instead of a number.
        /// </summary>
        string GetValueCommand(IVolumeUnitOfMeasure SourceUnits, string SourceValueToken);

        double ToCubicFeet(double UnitValue);
        double FromCubicFeet(double CubicFeetValue);

        double ToCubicMeters(double UnitValue);
        double FromCubicMeters(double CubicMeterValue);

        string UnitFullName { get; }
    }
}
