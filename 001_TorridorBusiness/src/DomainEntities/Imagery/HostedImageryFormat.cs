namespace Torridor.Business.DomainEntities.Imagery
{
    /// <summary>
    /// DirectCog: the upload was already a Cloud-Optimized GeoTIFF and is served as stored.
    /// Cog: the upload is converted to a Cloud-Optimized GeoTIFF by GDAL.
    /// </summary>
    public enum HostedImageryFormat
    {
        DirectCog,
        Cog
    }
}
