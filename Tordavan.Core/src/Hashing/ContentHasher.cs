using System.Security.Cryptography;
using Tordavan.Core.Safety;

namespace Tordavan.Core.Hashing;

/// <summary>SHA-256 of a file's whole content: the key of exact duplicates.</summary>
public static class ContentHasher
{
    /// <summary>The 32 hash bytes, or null when the file cannot be read.</summary>
    public static byte[]? Compute(string path, CancellationToken ct)
    {
        try
        {
            using var stream = ReadOnlyFile.Open(path, 1 << 20, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 20];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
            return hash.GetHashAndReset();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
