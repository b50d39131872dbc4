namespace NFSU2Launcher.AppLogic;

/// <summary>
/// How a directory is vouched for as the game's install directory: by the presence of the
/// game's executable, matched by file name only.
/// </summary>
public static class GameInstallation
{
    public const string ExecutableName = "speed2.exe";

    /// <summary>
    /// A convenience pre-check, not a contract: any directory holding a file of that name
    /// passes it.
    /// </summary>
    public static bool IsValid(string? path)
    {
        string? directory = path?.Trim();
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        try
        {
            if (!Directory.Exists(directory))
            {
                return false;
            }
        }
        catch
        {
            // A path the OS cannot resolve is not a game installation.
            return false;
        }

        try
        {
            // Files are compared one by one, ignoring case, so a differently cased name also
            // counts. Only the top level is searched.
            foreach (string file in Directory.EnumerateFiles(directory))
            {
                if (string.Equals(
                        Path.GetFileName(file),
                        ExecutableName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // An enumeration error partway through is treated as not installed, even if some files
            // were already seen.
            return false;
        }
    }
}

/// <summary>
/// Whether the launcher can change anything in a game directory, decided by trying to.
/// </summary>
public static class GameDirectoryAccess
{
    /// <summary>
    /// The probe opens with <see cref="System.IO.FileMode.CreateNew"/>, so it cannot truncate
    /// and overwrite a file a crashed run left behind; the name carries a random run id anyway
    /// and the file deletes on close.
    /// </summary>
    public static WriteAccess Probe(string directory)
    {
        try
        {
            string probe = Path.Combine(directory, $".nfsu2-write-test-{Guid.NewGuid():N}.tmp");
            // A one-byte buffer and an empty body mean nothing is written. Being able to create
            // the file is the whole test.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose))
            {
            }

            return WriteAccess.Writable;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only permission failures suggest that elevation could help. Every other failure,
            // such as a missing directory or full disk, is reported as Unavailable.
            return WriteAccess.ElevationRequired;
        }
        catch
        {
            return WriteAccess.Unavailable;
        }
    }
}
