namespace Torridor.Business.DomainEntities.PlacementAnalysis
{
    // Which end of an operating line a placement calculation places its feature from.
    //   Forward = InnerDistance .. OuterDistance, left to right as drawn (the usual case).
    //   Reverse = OuterDistance .. InnerDistance, for features placed on the GS/back end
    //             (the CEVs and similar pieces placed from the other direction).
    public enum PlacementCalculationDirection
    {
        /// <summary>
        /// Forward is 0, which makes it the default direction.
        /// </summary>
        Forward = 0,
        Reverse = 1
    }
}
