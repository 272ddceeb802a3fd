/*
 * Copies one stream to another while computing its SHA-256, failing if the byte count exceeds or
 * falls short of the expected length, and returns the hash as lowercase hex.
 */
using System.Security.Cryptography;

namespace TalneTix.Installer;

internal static class HashExtensions
{
    public static string HashAndCopy(Stream input, Stream output, long expectedLength)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // Checked before hashing and writing, so no bytes past the expected length reach the
            // output.
            if (total > expectedLength)
                throw new IntegrityException("압축 항목이 목록보다 큽니다.");
            sha.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
        }
        if (total != expectedLength)
            throw new IntegrityException("압축 항목 크기가 목록과 다릅니다.");
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}
