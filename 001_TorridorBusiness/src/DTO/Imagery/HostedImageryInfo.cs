/*
 * Reports one hosted imagery upload: its file name and size, uploader and upload time, conversion
 * status with failure reason and times, and whether the file exists.
 */
using Torridor.Business.DomainEntities.Imagery;

namespace Torridor.Business.DTO.Imagery;

public class HostedImageryInfo
{
    public Guid Id { get; set; }
    public string OriginalFileName { get; set; }
    public long FileSizeBytes { get; set; }
    public DateTime UploadedAt { get; set; }
    public string UploadedByName { get; set; }
    public HostedImageryStatus Status { get; set; }
    public string FailureReason { get; set; }
    public DateTime? ConversionStartedAt { get; set; }
    public DateTime? ConversionCompletedAt { get; set; }
    public bool FileExists { get; set; }
}
