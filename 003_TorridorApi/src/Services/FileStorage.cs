/*
 * Stores files under one base directory on local disk, resolved once in the constructor from a
 * configured path that may be relative to the content root. StoreAsync writes a stream to a
 * category/owner/file path and returns that relative path, and every method resolves paths through
 * GetAbsolutePath, which throws for any path landing outside the base.
 */
using Microsoft.Extensions.Options;
using Torridor.Business.Services;

namespace Torridor.Api.Services;

public class FileStorageOptions
{
	public string BasePath { get; set; } = "storage";
}

public class LocalDiskFileStorage : IFileStorage
{
	private readonly string _basePath;

	public LocalDiskFileStorage(IOptions<FileStorageOptions> options, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
	{
		string configuredPath = options.Value.BasePath;

		string combinedPath = Path.IsPathRooted(configuredPath)
			? configuredPath
			: Path.Combine(env.ContentRootPath, configuredPath);

		// Trailing separators are trimmed so GetAbsolutePath can append exactly one for its prefix
		// test.
		_basePath = Path.GetFullPath(combinedPath)
			.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

		Directory.CreateDirectory(_basePath);
	}

	public async Task<string> StoreAsync(Stream fileStream, string category, Guid ownerId, Guid fileId, string extension, CancellationToken ct = default)
	{
		string relativePath = Path.Combine(category, ownerId.ToString(), $"{fileId}{extension}");
		string fullPath = GetAbsolutePath(relativePath);

		Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

		// FileMode.Create overwrites an existing file with the same id and extension.
		using var outputStream = new FileStream(
			fullPath,
			FileMode.Create,
			FileAccess.Write,
			FileShare.None,
			bufferSize: 81920,
			useAsync: true);

		await fileStream.CopyToAsync(outputStream, ct);
		return relativePath;
	}

	public string GetAbsolutePath(string storagePath)
	{
		if (string.IsNullOrWhiteSpace(storagePath))
		{
			throw new InvalidOperationException("Invalid storage path.");
		}

		string combinedPath = Path.GetFullPath(Path.Combine(_basePath, storagePath));
		var comparison = OperatingSystem.IsWindows()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;

		// Because a separator is appended, the base itself and a sibling such as "storage2" fail,
		// as does "../x".
		if (!combinedPath.StartsWith(_basePath + Path.DirectorySeparatorChar, comparison))
		{
			throw new InvalidOperationException("Invalid storage path.");
		}

		return combinedPath;
	}

	public async Task DeleteAsync(string storagePath, CancellationToken ct = default)
	{
		string fullPath = GetAbsolutePath(storagePath);
		// A missing file is silently skipped.
		if (File.Exists(fullPath))
		{
			File.Delete(fullPath);
		}
		await Task.CompletedTask;
	}

	public bool Exists(string storagePath)
	{
		string fullPath = GetAbsolutePath(storagePath);
		return File.Exists(fullPath);
	}
}
