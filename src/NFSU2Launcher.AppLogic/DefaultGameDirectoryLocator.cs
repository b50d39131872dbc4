using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Auto-detects the game folder by checking the known install locations in order
/// and returning the first valid installation.
/// </summary>
public static class DefaultGameDirectoryLocator
{
    public const string KnownWindowsGamePath = @"C:\Program Files (x86)\EA GAMES\Need for Speed Underground 2";

    /// <summary>Best existing install, if one can be found on this machine.</summary>
    public static string? Detect() =>
        !OperatingSystem.IsWindows() ? null :
        Candidates().FirstOrDefault(GameInstallation.IsValid);

    private static IEnumerable<string> Candidates()
    {
        // The fixed path is tried first, so it wins over the environment-derived folder when both
        // hold a valid install.
        yield return KnownWindowsGamePath;
        var classic = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // An empty result means no such special folder here; the derived candidate is then
        // omitted.
        if (!string.IsNullOrEmpty(classic))
        {
            var candidate = Path.Combine(classic, "EA GAMES", "Need for Speed Underground 2");
            // Skips the derived path when it equals the fixed one ignoring case, so the same
            // folder is not validated twice.
            if (!string.Equals(candidate, KnownWindowsGamePath, StringComparison.OrdinalIgnoreCase))
            {
                yield return candidate;
            }
        }
    }
}
