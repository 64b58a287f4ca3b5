namespace Torridor.Business.Services;

public class ImageryOptions
{
    /// <summary>
    /// 314572800 is 300 x 1024 x 1024.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 314572800L; // 300 MB
    /// <summary>
    /// 10737418240 is 10 x 1024 x 1024 x 1024; the property is nullable.
    /// </summary>
    public long? MaxCustomerStorageBytes { get; set; } = 10737418240L; // 10 GB
    public string? GdalDataPath { get; set; }
    public string? ProjLibPath { get; set; }
    public bool GdalEnabled { get; set; } = true;
    public string GdalPath { get; set; } = "gdal_translate";
    /// <summary>
    /// With the default of 1 and 256 MB of GDAL cache, conversion cache peaks near 256 MB.
    /// </summary>
    public int MaxConcurrentConversions { get; set; } = 1;
    /// <summary>
    /// 600 seconds is ten minutes per conversion.
    /// </summary>
    public int ConversionTimeoutSeconds { get; set; } = 600;
    /// <summary>
    /// Value (MB) of --config GDAL_CACHEMAX passed to gdal_translate. GDAL holds
    /// this much source data in memory when working on a virtual raster, so it
    /// bounds per-conversion memory. With <see cref="MaxConcurrentConversions"/>
    /// runs in parallel the peak is roughly concurrency x this value, plus the
    /// fixed input/output buffers GDAL opens separately. The conversion
    /// semaphore (see MaxConcurrentConversions) is what holds the concurrency
    /// down, so this can be generous on a host with a decent memory budget.
    /// </summary>
    public int GdalCacheMaxMB { get; set; } = 256;
    public string TempFileSuffix { get; set; } = ".tmp";
}
