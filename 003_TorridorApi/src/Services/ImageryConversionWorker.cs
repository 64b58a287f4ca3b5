using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Torridor.Business.DomainEntities.Imagery;
using Torridor.Business.DTO.Imagery;
using Torridor.Business.Services;
using Torridor.Business.Services.Imagery;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Api.Services;

/// <summary>
/// Background worker that drains the imagery conversion queue. One process-wide
/// <see cref="SemaphoreSlim"/> caps the number of concurrent <c>gdal_translate</c> runs at
/// <see cref="ImageryOptions.MaxConcurrentConversions"/>; on startup we re-enqueue any row
/// still parked in <see cref="HostedImageryStatus.Pending"/> and mark any row stuck in
/// <see cref="HostedImageryStatus.Converting"/> as Failed (a crashed/restarted server left
/// it that way; the user can re-upload).
/// </summary>
public class ImageryConversionWorker : BackgroundService
{
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly IImageryConversionQueue _queue;
	private readonly IGdalCapability _gdal;
	private readonly IGdalProcessFactory _gdalFactory;
	private readonly IFileStorage _fileStorage;
	private readonly IOptions<ImageryOptions> _opts;
	private readonly ILogger<ImageryConversionWorker> _logger;

	/// <summary>
	/// Failure reason shown to the user when gdal_translate itself could not be started
	/// (binary missing, can't execute). Persisted on the row so the UI shows it directly.
	/// The raw exception message is logged separately and never reaches the client.
	/// </summary>
	private const string ConverterStartFailedReason =
		"The server could not start the imagery converter.";

	/// <summary>Failure reason persisted on rows interrupted by a server restart.</summary>
	private const string InterruptedReason = "Conversion interrupted by server restart.";

	public ImageryConversionWorker(
		IServiceScopeFactory scopeFactory,
		IImageryConversionQueue queue,
		IGdalCapability gdal,
		IGdalProcessFactory gdalFactory,
		IFileStorage fileStorage,
		IOptions<ImageryOptions> opts,
		ILogger<ImageryConversionWorker> logger)
	{
		_scopeFactory = scopeFactory;
		_queue = queue;
		_gdal = gdal;
		_gdalFactory = gdalFactory;
		_fileStorage = fileStorage;
		_opts = opts;
		_logger = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken stopToken)
	{
		if (!_gdal.IsAvailable)
		{
			_logger.LogInformation(
				"ImageryConversionWorker idle: GDAL not available ({0}).", _gdal.UnavailabilityReason);
			return;
		}

		// Recovery runs before the queue is read, so re-enqueued Pending ids are processed by this
		// same loop.
		await RecoverOrphansAsync(stopToken);

		// A configured value of zero or less still yields one slot, so the queue is always
		// drained.
		int max = Math.Max(1, _opts.Value.MaxConcurrentConversions);
		var slots = new SemaphoreSlim(max, max);

		try
		{
			await foreach (Guid imageryId in _queue.ReadAllAsync(stopToken))
			{
				// The slot is taken before the task starts, so at most max conversions run at once
				// and reading from the queue pauses while all slots are busy.
				await slots.WaitAsync(stopToken);

				// Fire-and-forget; the slot is released from inside the task once it finishes.
				_ = Task.Run(async () =>
				{
					try { await ProcessOneAsync(imageryId, stopToken); }
					catch (Exception ex)
					{
						_logger.LogError(ex, "Unhandled error converting imagery {0}.", imageryId);
					}
					finally
					{
						// Released in finally so a throwing conversion never leaks a slot; a
						// leaked slot would permanently lower the concurrency cap.
						slots.Release();
					}
				}, stopToken);
			}
		}
		catch (OperationCanceledException)
		{
			// Host shutting down.
		}
	}

	/// <summary>
	/// Resets stuck rows on startup. <see cref="HostedImageryStatus.Converting"/> rows are
	/// definitely orphans (the process that owned them is gone). <see cref="HostedImageryStatus.Pending"/>
	/// rows are valid but never got dequeued — re-enqueue them.
	/// </summary>
	private async Task RecoverOrphansAsync(CancellationToken ct)
	{
		using var scope = _scopeFactory.CreateScope();
		ITorridorRepository repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
		INotificationService notifier = scope.ServiceProvider.GetRequiredService<INotificationService>();

		List<HostedImagery> converting = await repo
			.Get<HostedImagery>(nameof(HostedImagery.UploadedBy))
			.Where(i => i.Status == HostedImageryStatus.Converting)
			.ToListAsync(ct);

		foreach (HostedImagery row in converting)
		{
			// Converting rows are only reset here at startup, before any conversion in this
			// process can have set that status.
			row.Status = HostedImageryStatus.Failed;
			row.FailureReason = InterruptedReason;
			row.ConversionCompletedAt = DateTime.UtcNow;
			repo.Update(row);

			TryDeleteTmp(row);
		}

		if (converting.Count > 0)
		{
			// One save for all rows; notifications go out only after it succeeds, so clients never
			// see a status the database lacks.
			await repo.SaveChangesAsync();
			foreach (HostedImagery row in converting)
			{
				await notifier.NotifyImageryStatusChanged(row.CustomerId, ToInfo(row));
			}

			_logger.LogWarning("Marked {0} stuck imagery row(s) as Failed on startup.", converting.Count);
		}

		// Runs after the Converting rows are saved, so rows just marked Failed are not picked up
		// again.
		List<Guid> pending = await repo
			.Get<HostedImagery>()
			.Where(i => i.Status == HostedImageryStatus.Pending)
			.Select(i => i.Id)
			.ToListAsync(ct);

		foreach (Guid id in pending)
		{
			await _queue.EnqueueAsync(id, ct);
		}

		if (pending.Count > 0)
		{
			_logger.LogInformation("Re-enqueued {0} pending imagery row(s) from previous run.", pending.Count);
		}
	}

	private async Task ProcessOneAsync(Guid imageryId, CancellationToken stopToken)
	{
		using var scope = _scopeFactory.CreateScope();
		ITorridorRepository repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();
		INotificationService notifier = scope.ServiceProvider.GetRequiredService<INotificationService>();

		HostedImagery? row = await repo
			.Get<HostedImagery>(nameof(HostedImagery.UploadedBy))
			.FirstOrDefaultAsync(i => i.Id == imageryId, stopToken);

		if (row is null)
		{
			_logger.LogWarning("Imagery {0} not found when worker dequeued it.", imageryId);
			return;
		}

		// Any status other than Pending is skipped, so an id enqueued twice or a row already
		// handled is converted at most once.
		if (row.Status != HostedImageryStatus.Pending)
		{
			_logger.LogInformation(
				"Imagery {0} dequeued in unexpected state {1}; skipping.", imageryId, row.Status);
			return;
		}

		row.Status = HostedImageryStatus.Converting;
		row.ConversionStartedAt = DateTime.UtcNow;
		repo.Update(row);
		// Saved and announced before gdal starts, so a crash from here on leaves the row
		// Converting for startup recovery to fail.
		await repo.SaveChangesAsync();
		await notifier.NotifyImageryStatusChanged(row.CustomerId, ToInfo(row));

		string inputAbs = _fileStorage.GetAbsolutePath(row.StoragePath);
		string cogRelative = ToCogRelativePath(row.StoragePath);
		string cogAbs = _fileStorage.GetAbsolutePath(cogRelative);
		// Must match the suffix TryDeleteTmp builds, or startup cleanup would miss this file.
		string tmpAbs = cogAbs + (_opts.Value.TempFileSuffix ?? ".tmp");

		// A stray tmp from a crashed run may still exist. Best-effort delete first so
		// gdal_translate can write cleanly.
		if (System.IO.File.Exists(tmpAbs))
		{
			try { System.IO.File.Delete(tmpAbs); } catch { /* will simply fail again */ }
		}

		GdalRunResult result;
		try
		{
			result = await RunGdalAsync(inputAbs, tmpAbs, stopToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to spawn gdal_translate for imagery {0}.", imageryId);
			await MarkFailedAsync(repo, notifier, row, ConverterStartFailedReason, ex.GetType().Name, tmpDeletePath: tmpAbs);
			return;
		}

		// A zero exit code without the tmp file is also treated as failure, since there is nothing
		// to move into place.
		if (result.ExitCode != 0 || !System.IO.File.Exists(tmpAbs))
		{
			// gdal_translate rejected the input (most often: the file isn't a supported raster,
			// is corrupt, or a tool binary failed). Surface a generic, friendly reason. The
			// stderr tail goes to the log only - we don't want GDAL internal paths/proj
			// strings on the customer's screen.
			string friendly = result.Outcome switch
			{
				GdalRunOutcome.StartFailed => ConverterStartFailedReason,
				GdalRunOutcome.TimedOut => "Conversion took longer than the server's time limit. Try a smaller file.",
				GdalRunOutcome.Cancelled => InterruptedReason,
				_ => "The file could not be converted. It may be damaged or not a supported raster format.",
			};
			string detail = string.IsNullOrWhiteSpace(result.StdErrTail)
				? $"gdal_translate exited with code {result.ExitCode}."
				: $"gdal_translate exited with code {result.ExitCode}: {result.StdErrTail}";
			await MarkFailedAsync(repo, notifier, row, friendly, detail, tmpDeletePath: tmpAbs);
			return;
		}

		// Defensive CRS check on the produced COG before it replaces the upload.
		GeoTiffCrsResult cogCrs;
		try
		{
			// The handle is disposed at the end of this block, before the file is deleted or moved
			// below.
			using var verifyStream = new System.IO.FileStream(tmpAbs, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
			cogCrs = GeoTiffCrsInspector.Inspect(verifyStream);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not inspect the converted COG for imagery {0}.", imageryId);
			cogCrs = GeoTiffCrsResult.Unreadable;
		}

		// The tmp file is checked before it replaces anything, so a failed check leaves no
		// previous COG or upload touched.
		if (cogCrs.Status != GeoTiffCrsStatus.Ok)
		{
			await MarkFailedAsync(repo, notifier, row, cogCrs.Message, $"COG CRS check: {cogCrs.Status}.", tmpDeletePath: tmpAbs);
			return;
		}

		// Replace any existing COG with the tmp file, then delete the original and update the
		// row. If the replace fails, the row ends Failed and the tmp file is deleted.
		try
		{
			if (System.IO.File.Exists(cogAbs))
			{
				// Delete first, since File.Move without overwrite throws when the target exists.
				System.IO.File.Delete(cogAbs);
			}

			System.IO.File.Move(tmpAbs, cogAbs);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to finalize COG for imagery {0}.", imageryId);
			await MarkFailedAsync(repo, notifier, row, "The converted file could not be saved on the server.", ex.GetType().Name, tmpDeletePath: tmpAbs);
			return;
		}

		try
		{
			// Runs only after the COG is in place; the upload's ".upload.tif" path differs from the
			// COG's ".tif".
			System.IO.File.Delete(inputAbs);
		}
		catch (Exception ex)
		{
			// A failure to delete the original shouldn't fail the conversion - the user has a
			// usable COG already. Log and continue.
			_logger.LogWarning(ex, "Could not delete original upload at {0}.", inputAbs);
		}

		// The row points at the COG only after the move succeeded, so StoragePath always names a
		// file that was written.
		row.StoragePath = cogRelative;
		row.FileSizeBytes = new System.IO.FileInfo(cogAbs).Length;
		row.Status = HostedImageryStatus.Active;
		row.ConversionCompletedAt = DateTime.UtcNow;
		row.FailureReason = null;
		repo.Update(row);
		await repo.SaveChangesAsync();

		await notifier.NotifyImageryStatusChanged(row.CustomerId, ToInfo(row));
		_logger.LogInformation(
			"Converted imagery {0} ({1} bytes → {2} bytes).",
			imageryId, row.OriginalFileSizeBytes ?? -1L, row.FileSizeBytes);
	}

	private async Task<GdalRunResult> RunGdalAsync(string input, string output, CancellationToken stopToken)
	{
		// Timeouts under 30 seconds are raised to 30, e.g. a configured 10 gives 30.
		TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(30, _opts.Value.ConversionTimeoutSeconds));

		// gdal_translate accepts `-of COG`, so a single step produces a Cloud-Optimized GeoTIFF
		// with embedded overviews. Creation options:
		//  - COMPRESS DEFLATE      : lossless and broadly supported.
		//  - BLOCKSIZE 512         : the COG default tile size.
		//  - OVERVIEWS AUTO        : embedded internal overview pyramid.
		//  - BIGTIFF IF_SAFER      : keeps small files on classic TIFF, escalates only when
		//                           the file would exceed the 4 GB classic-TIFF ceiling.
		// Each -co value uses KEY=VALUE form (no spaces) and is passed as its own argument.
		var args = new[]
		{
			"-of", "COG",
			"-co", "COMPRESS=DEFLATE",
			"-co", "BLOCKSIZE=512",
			"-co", "OVERVIEWS=AUTO",
			"-co", "BIGTIFF=IF_SAFER",
			input,
			output,
		};

		return await _gdalFactory.RunAsync(args, timeout, stopToken);
	}

	private async Task MarkFailedAsync(
		ITorridorRepository repo,
		INotificationService notifier,
		HostedImagery row,
		string reason,
		string detail,
		string? tmpDeletePath)
	{
		if (!string.IsNullOrEmpty(tmpDeletePath) && System.IO.File.Exists(tmpDeletePath))
		{
			try { System.IO.File.Delete(tmpDeletePath); }
			catch (Exception ex) { _logger.LogWarning(ex, "Could not delete tmp file {0}.", tmpDeletePath); }
		}

		row.Status = HostedImageryStatus.Failed;
		// Capped at 1900 characters plus "..." so a long reason stays at most 1903 characters.
		row.FailureReason = Truncate(reason, 1900);
		row.ConversionCompletedAt = DateTime.UtcNow;
		repo.Update(row);
		await repo.SaveChangesAsync();

		await notifier.NotifyImageryStatusChanged(row.CustomerId, ToInfo(row));
		_logger.LogWarning(
			"Imagery {0} conversion failed: {1} ({2})", row.Id, row.FailureReason, detail);
	}

	private void TryDeleteTmp(HostedImagery row)
	{
		try
		{
			// Wrapped in try because GetAbsolutePath throws on an empty path or one outside the
			// storage root; one bad row must not stop startup recovery.
			string cogAbs = _fileStorage.GetAbsolutePath(ToCogRelativePath(row.StoragePath));
			string tmpAbs = cogAbs + (_opts.Value.TempFileSuffix ?? ".tmp");
			if (System.IO.File.Exists(tmpAbs))
			{
				System.IO.File.Delete(tmpAbs);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not clean up tmp for imagery {0}.", row.Id);
		}
	}

	private static string ToCogRelativePath(string uploadRelative)
	{
		// An upload path ends in "<base>.upload.tif". Strip the ".upload" marker so the COG
		// lives in the same directory as "<base>.tif".
		if (uploadRelative.EndsWith(".upload.tif", StringComparison.OrdinalIgnoreCase))
		{
			// For example "imagery/a/b.upload.tif" becomes "imagery/a/b.tif"; the suffix test
			// ignores case.
			return uploadRelative[..^".upload.tif".Length] + ".tif";
		}

		// Any other path is returned unchanged.
		return uploadRelative;
	}

	private HostedImageryInfo ToInfo(HostedImagery row) => new()
	{
		Id = row.Id,
		OriginalFileName = row.OriginalFileName,
		FileSizeBytes = row.FileSizeBytes,
		UploadedAt = row.UploadedAt,
		UploadedByName = row.UploadedBy?.Name ?? string.Empty,
		Status = row.Status,
		FailureReason = row.FailureReason,
		ConversionStartedAt = row.ConversionStartedAt,
		ConversionCompletedAt = row.ConversionCompletedAt,
		FileExists = ProbeFileExists(row),
	};

	private bool ProbeFileExists(HostedImagery row)
	{
		try
		{
			// Errors count as "file missing" so a notification is still sent when the check
			// throws.
			return _fileStorage.Exists(row.StoragePath);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not check the file for imagery {0}.", row.Id);
			return false;
		}
	}

	/// <summary>
	/// Null or empty input is returned as is.
	/// </summary>
	private static string Truncate(string s, int max) =>
		string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "...";
}
