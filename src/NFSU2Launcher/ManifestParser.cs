/*
 * Parses checksum manifest text with one "<64 hex chars>  <path>" line per file. Lines that do not
 * match are silently skipped. Hashes are lowercased, and a leading "./" is stripped from each
 * path.
 */
using System.Text.RegularExpressions;

namespace NFSU2Launcher;

public sealed class ManifestEntry
{
    public required string Sha256 { get; init; }
    public required string Path { get; init; }
}

public static class ManifestParser
{
    /// <summary>
    /// Exactly two spaces must separate the hash from the path, so a single space fails the match.
    /// Leading whitespace is allowed, and the path may itself contain spaces.
    /// </summary>
    private static readonly Regex Sha256Regex = new(@"^\s*([a-fA-F0-9]{64})  (.+)$", RegexOptions.Compiled);

    public static List<ManifestEntry> Parse(string manifestText)
    {
        var entries = new List<ManifestEntry>();
        if (string.IsNullOrWhiteSpace(manifestText))
            return entries;

        foreach (var rawLine in manifestText.Split('\n'))
        {
            // Trimming "\r" lets files with CRLF line endings parse the same as LF files.
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var match = Sha256Regex.Match(line);
            if (!match.Success)
                continue;

            var sha = match.Groups[1].Value.ToLowerInvariant();
            var path = match.Groups[2].Value;
            if (path.StartsWith("./", StringComparison.Ordinal))
                path = path[2..];

            entries.Add(new ManifestEntry { Sha256 = sha, Path = path });
        }

        return entries;
    }
}
