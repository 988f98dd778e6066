/*
 * Small stream helpers: one saves a stream's remaining content to a file, and one takes a
 * lowercase hexadecimal MD5 digest of it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for the <see cref="Stream"/> class.
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// Asynchronously copies the contents of the stream to a file.
    /// </summary>
    /// <param name="stream">The stream to be copied.</param>
    /// <param name="fileName">The name of the file to be created or overwritten.</param>
    public static async Task Copy(this Stream stream, string fileName)
    {
        // FileMode.Create overwrites an existing file. Copying starts at the stream's current
        // position, so a stream already read to its end produces an empty file.
        await using var fileStream = new FileStream(fileName, FileMode.Create);
        await stream.CopyToAsync(fileStream);
    }


    /// <summary>
    /// Computes the MD5 hash of the specified stream.
    /// </summary>
    /// <param name="stream">The stream to compute the hash.</param>
    /// <returns>The MD5 hash of the stream.</returns>
    public static string GetMd5Hash(this Stream stream)
    {
        using var hasher = MD5.Create();

        // ComputeHash reads from the current position to the end and leaves the stream there, so
        // hashing and then copying the same stream needs a rewind in between.
        var hash = hasher.ComputeHash(stream);
        // BitConverter gives pairs joined by dashes; removing the dashes and lowercasing yields 32
        // hex characters for the 16-byte MD5.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
