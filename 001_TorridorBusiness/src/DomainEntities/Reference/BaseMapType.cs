namespace Torridor.Business.DomainEntities.Reference
{
    /// <summary>
    /// Values are persisted, so existing numbers must not be renumbered.
    /// </summary>
    public enum BaseMapType
    {
        none = 0,
        osm = 1,
        xyz = 4,
        wms = 5,
        azureImagery = 6,
        azureRoads = 7,
        azureWxRadar = 8,
        azureWxInfrared = 9,
        azureTerra = 10,
        arcgisRest = 11,
        googleRoad = 12,
        googleSat = 13,
        // Customer-defined custom providers (BaseMap rows owned by a CustomerId).
        customXyz = 20,
        customWms = 21,
        customArcgisRest = 22,
        customGeotiff = 23,
        // Client-only sentinel: a user-uploaded ("hosted") imagery layer chosen in the
        // basemap picker. Never persisted or sent to the server — the picker swaps in a
        // downloaded Hosted_* base map BEFORE saving the project (see BaseMapHelpers.svelte).
        hosted = 99,
    }
}
