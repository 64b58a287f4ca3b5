/*
 * Tracks one uploaded imagery file for a customer: where it is stored, its size, format and
 * checksum, who uploaded it and when, and its processing status. FailureReason, the conversion
 * timestamps and OriginalFileSizeBytes are nullable, so they stay null until something sets them.
 */
using System;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.DomainEntities.Imagery
{
    public class HostedImagery 
    {
        public Guid Id { get; set; }

        public Guid CustomerId { get; set; }
        public Customer Customer { get; set; }

        public string OriginalFileName { get; set; }
        public string? DisplayName { get; set; }
        public HostedImageryFormat Format { get; set; }
        /// <summary>SHA-256 of the uploaded file, as lower-case hex.</summary>
        public string Checksum { get; set; }
        public string StoragePath { get; set; }
        public long FileSizeBytes { get; set; }

        public Guid UploadedByUserId { get; set; }
        public User UploadedBy { get; set; }

        public DateTime UploadedAt { get; set; }
        public HostedImageryStatus Status { get; set; }
        public string? FailureReason { get; set; }
        public DateTime? ConversionStartedAt { get; set; }
        public DateTime? ConversionCompletedAt { get; set; }
        public long? OriginalFileSizeBytes { get; set; }
    }
}
