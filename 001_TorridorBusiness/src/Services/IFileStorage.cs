namespace Torridor.Business.Services
{
    /// <summary>
    /// Abstraction over local-disk file storage.
    /// </summary>
    public interface IFileStorage
    {
        /// <summary>
        /// Persist an image using the caller-supplied <paramref name="fileId"/> and
        /// <paramref name="extension"/>. Both the database row and the file on disk must
        /// use the same id so the row is an accurate reference to the asset.
        /// Returns the relative storage path, resolvable with <see cref="GetAbsolutePath"/>.
        /// </summary>
        Task<string> StoreAsync(Stream fileStream, string category, Guid ownerId, Guid fileId, string extension, CancellationToken ct = default);
        /// <summary>Resolve a relative storage path to its absolute local path.</summary>
        string GetAbsolutePath(string storagePath);
        /// <summary>Delete the file at <paramref name="storagePath"/> if it exists; no-op otherwise.</summary>
        Task DeleteAsync(string storagePath, CancellationToken ct = default);
        /// <summary>True when a file exists at <paramref name="storagePath"/>.</summary>
        bool Exists(string storagePath);
    }
}
