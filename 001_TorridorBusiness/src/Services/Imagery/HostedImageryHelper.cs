using System.Security.Cryptography;

namespace Torridor.Business.Services.Imagery
{
    public static class HostedImageryHelper
    {
        /// <summary>SHA-256 of the stream from its current position, as lower-case hex.</summary>
        public static async Task<string> ComputeSha256Async(Stream stream)
            => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));

        /// <summary>Creates the folder that will hold the given file path.</summary>
        public static void EnsureDirectory(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
