/*
 * Computes lowercase hex SHA-256 digests of streams and compares two hex digests
 * case-insensitively in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace NFSU2Launcher.AppLogic.Updates;

public static class FileHash
{
    public static string Sha256Hex(Stream s)
    {
        // SHA256.HashData reads from the stream's current position to its end.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    public static bool Matches(string actualHex, string expectedHex)
    {
        // Strings of different lengths cannot match, so they are rejected before the byte
        // comparison.
        if (actualHex.Length != expectedHex.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actualHex.ToLowerInvariant()), Encoding.ASCII.GetBytes(expectedHex.ToLowerInvariant()));
    }
}
