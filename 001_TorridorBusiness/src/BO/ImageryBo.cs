/*
 * Manages hosted GeoTIFF imagery for the caller's customer. Upload checks the stream, stores it as
 * an already valid COG when GDAL is unavailable or queues it for conversion when it is available,
 * then writes it under an Id-based name and records it in one repository transaction. Listing,
 * path lookup, attach decisions, renaming and deletion read HostedImagery rows that are not marked
 * Deleted, and path lookup further requires Active. Deletion marks the row Deleted, clears project
 * basemap references to it, and removes the file only after the commit. Returned records go
 * through MapToInfo, which also checks file storage for each file.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Imagery;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Imagery;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.Imagery;

namespace Torridor.Business.BO
{
    /// <summary>
    /// Every public method checks the caller through IAuthService before it reads data, either
    /// directly or, for EnsureUserCanAttachAsync, through GetAttachDecisionAsync.
    /// </summary>
    public class ImageryBo : IImageryBo
    {
        private readonly ITorridorRepository _repo;
        private readonly IAuthService _authService;
        private readonly IFileStorage _fileStorage;
        private readonly IOptions<ImageryOptions> _options;
        private readonly IGdalCapability _gdalCapability;
        private readonly ICogValidator _cogValidator;
        private readonly IImageryConversionQueue _conversionQueue;

        public ImageryBo(ITorridorRepository Repo, IAuthService AuthService, IFileStorage FileStorage,
            IOptions<ImageryOptions> ImageryOpts, IGdalCapability GdalCapability, ICogValidator CogValidator,
            IImageryConversionQueue ConversionQueue)
        {
            _repo = Repo;
            _authService = AuthService;
            _fileStorage = FileStorage;
            _options = ImageryOpts;
            _gdalCapability = GdalCapability;
            _cogValidator = CogValidator;
            _conversionQueue = ConversionQueue;
        }

        /// <summary>
        /// First segment of every relative storage path built in UploadAsync, followed by the
        /// customer Id and the imagery Id.
        /// </summary>
        private const string StorageCategory = "imagery";
        private const string UploadSuffix = ".upload.tif";

        private static readonly HostedImageryStatus[] LiveStatuses =
            { HostedImageryStatus.Active, HostedImageryStatus.Pending, HostedImageryStatus.Converting, HostedImageryStatus.Failed };

        /// <summary>
        /// Matching ignores case, so "map.TIFF" passes, while a name with no extension gives "" and
        /// is rejected.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions =
            new(StringComparer.OrdinalIgnoreCase) { ".tif", ".tiff" };

        /// <summary>
        /// Accepted four-byte file signatures. UploadAsync compares the first four bytes of the
        /// stream with each entry exactly.
        /// </summary>
        private static readonly byte[][] TiffMagicBytes =
        {
            new byte[] { 0x49, 0x49, 0x2A, 0x00 },
            new byte[] { 0x4D, 0x4D, 0x00, 0x2A },
            new byte[] { 0x49, 0x49, 0x2B, 0x00 },
            new byte[] { 0x4D, 0x4D, 0x00, 0x2B },
        };

        /// <summary>
        /// Read from the options on each access, and used both for the limit and for the message
        /// shown when it is exceeded.
        /// </summary>
        private long MaxFileSizeBytes => _options.Value.MaxFileSizeBytes;

        /// <summary>
        /// The stream is rewound several times by setting Position, so it must be seekable. A
        /// non-seekable stream passes the size check but throws at the first rewind.
        /// </summary>
        public async Task<HostedImageryInfo> UploadAsync(Stream fileStream, string fileName, long fileSize,
            string? displayName = null)
        {
            var user = _authService.AuthorizeActiveUser();

            if (fileStream == null || fileStream.CanRead == false)
            {
                throw new TorridorValidationException("Provide a valid file to upload.");
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new TorridorValidationException("Provide the original file name.");
            }

            // For a seekable stream the declared size must equal its Length, so a fileSize of 1000
            // with a Length of 999 is rejected. For a non-seekable stream only a positive size is
            // required.
            if (fileSize <= 0 || (fileStream.CanSeek && fileStream.Length != fileSize))
            {
                throw new TorridorValidationException("Provide a valid file size.");
            }

            if (fileSize > MaxFileSizeBytes)
            {
                // Integer division rounds down: a limit of 524288000 bytes shows as 500 MB, and a
                // limit under 1 MiB shows as 0 MB.
                throw new TorridorValidationException($"File too large. Maximum size is {MaxFileSizeBytes / (1024 * 1024)} MB.");
            }

            if (AllowedExtensions.Contains(Path.GetExtension(fileName)) == false)
            {
                throw new TorridorValidationException("File must be a GeoTIFF (.tif or .tiff).");
            }

            var header = new byte[4];
            // Only one read is made. If it returns fewer than four bytes, the upload is rejected
            // as too small.
            var bytesRead = await fileStream.ReadAsync(header.AsMemory(0, 4));
            if (bytesRead < TiffMagicBytes[0].Length)
            {
                throw new TorridorValidationException("File is too small to be a valid GeoTIFF.");
            }

            var isTiff = TiffMagicBytes.Any(magic => header.AsSpan().SequenceEqual(magic));
            if (!isTiff)
            {
                throw new TorridorValidationException("File does not appear to be a valid TIFF/GeoTIFF (header check failed).");
            }

            // Rewinds after the header read so the COG validator or the checksum sees the whole
            // file from byte zero.
            fileStream.Position = 0;

            var capability = _gdalCapability;
            var format = HostedImageryFormat.DirectCog;
            var initialStatus = HostedImageryStatus.Pending;
            // Without GDAL nothing can convert the file later, so it must pass COG validation now
            // and goes straight to Active. With GDAL it is recorded as Cog and Pending, and it is
            // queued after the commit.
            if (!capability.IsAvailable)
            {
                var validation = await _cogValidator.ValidateAsync(fileStream);
                if (!validation.IsValid)
                {
                    throw new TorridorValidationException(
                        "This server can't reshape GeoTIFFs, so the upload must already be a valid Cloud-Optimized GeoTIFF. " +
                        (validation.Reason ?? "Convert with: gdal_translate -of COG input.tif output.tif"));
                }
                format = HostedImageryFormat.DirectCog;
                initialStatus = HostedImageryStatus.Active;
            }
            else
            {
                format = HostedImageryFormat.Cog;
                initialStatus = HostedImageryStatus.Pending;
            }
            // The validator may have moved the stream, so it is rewound before hashing.
            fileStream.Position = 0;

            // The hash reads the stream to its end, so the rewind that follows is needed before
            // the copy to disk.
            var checksum = await HostedImageryHelper.ComputeSha256Async(fileStream);
            fileStream.Position = 0;

            Guid newId;
            string storagePath;
            // Both saves and the file write happen inside this transaction. The commit runs only
            // after the final path has been saved.
            using (var trans = _repo.BeginTransaction("upload-imagery"))
            {
                try
                {
                    var imagery = new HostedImagery
                    {
                        CustomerId = user.CustomerId,
                        UploadedByUserId = user.Id,
                        OriginalFileName = fileName,
                        DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
                        // Placeholder so EF can insert before we know the target extension.
                        StoragePath = $"imagery/{user.CustomerId}/pending.upload.tif",
                        Format = format,
                        FileSizeBytes = fileSize,
                        Checksum = checksum,
                        UploadedAt = DateTime.UtcNow,
                        Status = initialStatus
                    };

                    // The row is inserted first with the placeholder path, so its Id can then name
                    // the file on disk.
                    _repo.Add(imagery);
                    await _repo.SaveChangesAsync();

                    // Files awaiting conversion end in ".upload.tif", which the conversion worker
                    // strips for its COG; files served as uploaded end in plain ".tif". For example,
                    // an Id-named file becomes "imagery/{customer}/{id}.upload.tif" when queued.
                    var extension = format == HostedImageryFormat.Cog ? UploadSuffix : ".tif";
                    // Sanitize the user-supplied filename: use a GUID for the on-disk name entirely. The original
                    // filename is kept in DB (OriginalFileName) for display and extension detection only.
                    storagePath = $"{StorageCategory}/{user.CustomerId}/{imagery.Id}{extension}";
                    var finalStoragePath = _fileStorage.GetAbsolutePath(storagePath);
                    HostedImageryHelper.EnsureDirectory(finalStoragePath);

                    // File.Create replaces any existing file at that path.
                    await using (var output = File.Create(finalStoragePath))
                    {
                        await fileStream.CopyToAsync(output);
                    }

                    newId = imagery.Id;

                    // The second save replaces the placeholder with the real relative path, and
                    // the commit follows it.
                    imagery.StoragePath = storagePath;
                    _repo.Update(imagery);
                    await _repo.SaveChangesAsync();

                    await trans.CommitAsync();
                }
                catch
                {
                    // A failure inside Rollback is swallowed, so the original exception is the one
                    // rethrown to the caller.
                    try
                    {
                        trans.Rollback();
                    }
                    catch
                    {
                    }
                    throw;
                }
            }

            // Queuing happens only after the commit, so the queued Id refers to a committed row.
            // Direct COG uploads are already Active and are never queued.
            if (initialStatus == HostedImageryStatus.Pending)
            {
                await _conversionQueue.EnqueueAsync(newId);
            }

            // The row is queried again with UploadedBy included so MapToInfo can fill
            // UploadedByName. ContinueWith maps the loaded entity to the returned info.
            return (await _repo.Get<HostedImagery>().Include(i => i.UploadedBy)
                .FirstAsync(i => i.Id == newId)
                .ContinueWith(t => MapToInfo(t.Result)));
        }

        /// <summary>
        /// Returns every row of the caller's customer that is not Deleted, so Pending, Converting
        /// and Failed uploads are listed as well.
        /// </summary>
        public async Task<IEnumerable<HostedImageryInfo>> ListForCurrentUserAsync()
        {
            var user = _authService.AuthorizeActiveUser();
            var imagery = await _repo.Get<HostedImagery>("UploadedBy")
                .Where(i => i.CustomerId == user.CustomerId &&
                            i.Status != HostedImageryStatus.Deleted)
                .ToListAsync();

            return imagery.Select(MapToInfo).ToList();
        }

        /// <summary>
        /// Only Active rows are found, so an upload that is still converting or has failed reports
        /// "Imagery not found."
        /// </summary>
        public async Task<string> GetAbsoluteFilePathAsync(Guid imageryId)
        {
            var user = _authService.AuthorizeActiveUser();
            var imagery = await _repo.Get<HostedImagery>()
                .FirstOrDefaultAsync(i => i.Id == imageryId && i.Status == HostedImageryStatus.Active);

            if (imagery == null)
            {
                throw new TorridorValidationException("Imagery not found.");
            }

            // Tenant check: the caller must be in the imagery's customer,
            // unless the caller is a member of a project that uses the imagery as its basemap.
            if (user.CustomerId != imagery.CustomerId)
            {
                // A caller from another customer is let through only if one of their ProjectUser
                // rows links to a project whose BasemapId is 99 and whose BaseMapUrl equals the
                // imagery Id in Guid.ToString() form. DeleteInternalAsync uses the same match.
                var attached = await _repo.Get<ProjectUser>().AnyAsync(pu =>
                    pu.UserId == user.Id &&
                    pu.Project.BasemapId == 99 &&
                    pu.Project.BaseMapUrl == imageryId.ToString());
                if (!attached)
                {
                    throw new TorridorAuthorizationException("You do not have access to this imagery.");
                }
            }

            // Existence is checked with the relative storage path, while the absolute path is what
            // gets returned.
            var absolutePath = _fileStorage.GetAbsolutePath(imagery.StoragePath);
            if (!_fileStorage.Exists(imagery.StoragePath))
            {
                throw new TorridorValidationException("Imagery file not found on disk. Contact an administrator.");
            }

            return absolutePath;
        }

        public async Task DeleteAsync(Guid imageryId)
        {
            // Requires the ProjectWriter system role, and also that the caller belongs to the
            // imagery's customer.
            var user = _authService.AuthorizeSystemUser(SystemRole.ProjectWriter);
            var imagery = await _repo.Get<HostedImagery>()
                .FirstOrDefaultAsync(i => i.Id == imageryId && i.Status != HostedImageryStatus.Deleted);

            if (imagery == null)
            {
                throw new TorridorValidationException("Imagery not found.");
            }

            if (user.CustomerId != imagery.CustomerId)
            {
                throw new TorridorAuthorizationException("You can only delete imagery owned by your organization.");
            }

            await DeleteInternalAsync(imagery);
        }

        public async Task AdminDeleteAsync(Guid imageryId)
        {
            // The sysadmin path skips the customer ownership check that DeleteAsync applies.
            await _authService.AuthorizeSysAdmin();
            var imagery = await _repo.Get<HostedImagery>()
                .FirstOrDefaultAsync(i => i.Id == imageryId && i.Status != HostedImageryStatus.Deleted);

            if (imagery == null)
            {
                throw new TorridorValidationException("Imagery not found.");
            }

            await DeleteInternalAsync(imagery);
        }

        /// <summary>
        /// Deletion is soft: the row stays with status Deleted. If the transaction fails, the file
        /// is left untouched. If removing the file fails after the commit, the row still stays
        /// Deleted.
        /// </summary>
        private async Task DeleteInternalAsync(HostedImagery imagery)
        {
            using (var trans = _repo.BeginTransaction("delete-imagery"))
            {
                try
                {
                    // The Id is turned into a string outside the query so the comparison runs
                    // against a plain string value.
                    var imageryIdString = imagery.Id.ToString();
                    var projectsUsingImagery = await _repo.Get<Project>()
                        .Where(p => p.BasemapId == 99
                                    && p.BaseMapUrl == imageryIdString)
                        .ToListAsync();

                    // Clearing both fields detaches the imagery from each project that uses it.
                    // These updates are saved in the same transaction as the status change.
                    foreach (var project in projectsUsingImagery)
                    {
                        project.BasemapId = null;
                        project.BaseMapUrl = null;
                        _repo.Update(project);
                    }

                    imagery.Status = HostedImageryStatus.Deleted;
                    _repo.Update(imagery);
                    await _repo.SaveChangesAsync();
                    await trans.CommitAsync();
                }
                catch
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch
                    {
                    }
                    throw;
                }
            }

            // The file is removed only after the commit, and only when storage reports that it
            // exists.
            if (_fileStorage.Exists(imagery.StoragePath))
            {
                await _fileStorage.DeleteAsync(imagery.StoragePath);
            }
        }

        /// <summary>
        /// Sysadmin listing for any customer, with the same filter as ListForCurrentUserAsync.
        /// </summary>
        public async Task<IEnumerable<HostedImageryInfo>> ListForCustomerAsync(Guid customerId)
        {
            await _authService.AuthorizeSysAdmin();

            var imagery = await _repo.Get<HostedImagery>("UploadedBy")
                .Where(i => i.CustomerId == customerId &&
                            i.Status != HostedImageryStatus.Deleted)
                .ToListAsync();

            return imagery.Select(MapToInfo).ToList();
        }

        /// <summary>
        /// FileExists calls storage once per record. UploadedByName is null unless UploadedBy was
        /// loaded with the entity.
        /// </summary>
        private HostedImageryInfo MapToInfo(HostedImagery i) => new HostedImageryInfo
        {
            Id = i.Id,
            OriginalFileName = i.OriginalFileName,
            FileSizeBytes = i.FileSizeBytes,
            UploadedAt = i.UploadedAt,
            UploadedByName = i.UploadedBy?.Name,
            Status = i.Status,
            FailureReason = i.FailureReason,
            ConversionStartedAt = i.ConversionStartedAt,
            ConversionCompletedAt = i.ConversionCompletedAt,
            FileExists = _fileStorage.Exists(i.StoragePath)
        };

        /// <summary>
        /// Turns the decision into exceptions: NotFound becomes a validation error, Forbidden
        /// becomes an authorization error, and Allowed returns normally.
        /// </summary>
        public async Task EnsureUserCanAttachAsync(Guid imageryId)
        {
            var decision = await GetAttachDecisionAsync(imageryId);
            switch (decision)
            {
                case ImageryAttachDecision.NotFound:
                    throw new TorridorValidationException("Imagery not found.");
                case ImageryAttachDecision.Forbidden:
                    throw new TorridorAuthorizationException("You can only attach imagery owned by your organization.");
                default:
                    // Allowed
                    return;
            }
        }

        /// <summary>
        /// Deleted rows count as NotFound, while Pending, Converting and Failed rows can still be
        /// attached. Administrators are allowed regardless of customer, and everyone else only
        /// within their own customer.
        /// </summary>
        public async Task<ImageryAttachDecision> GetAttachDecisionAsync(Guid imageryId)
        {
            var user = _authService.AuthorizeActiveUser();
            var imagery = await _repo.Get<HostedImagery>()
                .FirstOrDefaultAsync(i => i.Id == imageryId && i.Status != HostedImageryStatus.Deleted);

            if (imagery == null)
            {
                return ImageryAttachDecision.NotFound;
            }

            if (user.SystemRole.HasFlag(SystemRole.Administrator))
            {
                return ImageryAttachDecision.Allowed;
            }

            if (user.CustomerId == imagery.CustomerId)
            {
                return ImageryAttachDecision.Allowed;
            }

            return ImageryAttachDecision.Forbidden;
        }

        /// <summary>
        /// The name is checked after trimming, so "  site  " is stored as "site", and only names of
        /// 256 or more trimmed characters are rejected. The new name is written to
        /// OriginalFileName.
        /// </summary>
        public async Task<HostedImageryInfo> AdminRenameAsync(Guid imageryId, string newName)
        {
            await _authService.AuthorizeSysAdmin();
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new TorridorValidationException("Name is required.");
            }

            var trimmed = newName.Trim();
            if (trimmed.Length > 255)
            {
                throw new TorridorValidationException("Name must be 255 characters or fewer.");
            }

            // UploadedBy is included so the returned info carries the uploader's name.
            var imagery = await _repo.Get<HostedImagery>("UploadedBy")
                .FirstOrDefaultAsync(i => i.Id == imageryId && i.Status != HostedImageryStatus.Deleted);
            if (imagery == null)
            {
                throw new TorridorValidationException("Imagery not found.");
            }

            imagery.OriginalFileName = trimmed;
            _repo.Update(imagery);
            await _repo.SaveChangesAsync();
            return MapToInfo(imagery);
        }
    }
}
