using System.Text;

namespace NFSU2Launcher;

/// <summary>
/// Controlled writer for the launcher-managed playgame config. Decides where the file goes —
/// the caller supplies the base directory, this class owns the filename.
/// </summary>
public static class GameConfigWriter
{
    // No BOM.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    // CreateDirectory is a no-op for an existing directory; File.Move(overwrite: true)
    // handles an existing final file.
    private const string TempSuffix = ".nfsu2.tmp";

    /// <summary>
    /// Atomically writes the playgame config via temp-file-then-replace
    /// (<see cref="PathSafety.ResolveSafeWritePath"/> decides the safe destination).
    /// Returns the resolved final path on success, or a human-readable message on failure.
    /// </summary>
    public static (bool Success, string? ErrorMessage, string? Path) Write(
        string gameDirectory, UpdateMetadata metadata, LaunchMode mode = LaunchMode.Normal)
    {
        // The relative path is fixed here so callers choose only the base directory; a null result
        // means the combined path left the allowed area.
        var fullPath = PathSafety.ResolveSafeWritePath(
            gameDirectory,
            LauncherManagedPaths.NetU2IniRelativePath);

        if (fullPath is null)
        {
            return (false, "Config destination path failed safety validation.", null);
        }

        var directory = System.IO.Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(directory))
        {
            return (false, "Could not determine config destination directory.", null);
        }

        // The temp file sits beside the destination so the final Move stays on the same volume and
        // replaces the file in one step.
        var tempPath = fullPath + TempSuffix;

        try
        {
            // CreateDirectory is a no-op for an existing directory, so it does not
            // need a separate existence check.
            System.IO.Directory.CreateDirectory(directory);

            // Built before any write so a failure here leaves both the temp and the destination
            // untouched.
            var content = BuildIniContent(metadata, mode);

            // Writing to the temp file before touching the destination keeps the final
            // contents all-or-nothing.
            System.IO.File.WriteAllText(tempPath, content, Utf8NoBom);

            // overwrite: true replaces an existing final file.
            System.IO.File.Move(tempPath, fullPath, overwrite: true);

            return (true, null, fullPath);
        }
        catch (Exception ex)
        {
            // Any failure after the temp write may leave a partial temp file; the destination
            // itself is either the old file or the new one.
            TryDeleteFile(tempPath);
            return (false, $"Failed to write configuration: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Read-only config probe for the install report's CONFIG
    /// section: OK / MISSING / OUTDATED / UNSAFE / ERROR. Rides the same PathSafety
    /// allowlist and the same file bytes the writer produces — an exact comparison
    /// against a freshly built expected ini. Never writes.
    /// </summary>
    public static ConfigValidationResult Validate(
        string gameDirectory, UpdateMetadata metadata, LaunchMode mode = LaunchMode.Normal)
    {
        // Uses the same resolution as Write, so a path Write would refuse is reported UNSAFE
        // rather than MISSING.
        var path = PathSafety.ResolveSafeWritePath(
            gameDirectory, LauncherManagedPaths.NetU2IniRelativePath);
        if (path is null)
        {
            return new ConfigValidationResult
            {
                Status = ConfigStatus.UNSAFE,
                Detail = "Config path failed safety validation.",
            };
        }

        if (!System.IO.File.Exists(path))
        {
            return new ConfigValidationResult { Status = ConfigStatus.MISSING };
        }

        string actual;
        try
        {
            // Reading with the same no-BOM encoding the writer uses keeps a correctly written file
            // byte-equal to the expected text.
            actual = System.IO.File.ReadAllText(path, Utf8NoBom);
        }
        catch (Exception ex)
        {
            return new ConfigValidationResult
            {
                Status = ConfigStatus.ERROR,
                Detail = $"unreadable: {ex.Message}",
            };
        }

        // Any difference at all, including line endings or trailing whitespace from a hand edit,
        // makes the file OUTDATED.
        var expected = BuildIniContent(metadata, mode);
        return string.Equals(actual, expected, StringComparison.Ordinal)
            ? new ConfigValidationResult { Status = ConfigStatus.OK }
            : new ConfigValidationResult
            {
                Status = ConfigStatus.OUTDATED,
                Detail = "Config contents do not match current server metadata.",
            };
    }

    /// <summary>
    /// The check/repair/install-report form: try <see cref="LaunchMode.Normal"/>
    /// first; if that reports OUTDATED, a file matching <see cref="LaunchMode.Online"/>
    /// is reported OK. Otherwise the normal-mode result stands.
    /// </summary>
    public static ConfigValidationResult ValidateAnyMode(
        string gameDirectory, UpdateMetadata metadata)
    {
        // MISSING, UNSAFE and ERROR do not depend on mode, so only OUTDATED is worth a second
        // probe.
        var normal = Validate(gameDirectory, metadata, LaunchMode.Normal);
        if (normal.Status != ConfigStatus.OUTDATED)
        {
            return normal;
        }

        var online = Validate(gameDirectory, metadata, LaunchMode.Online);
        // If neither mode matches, the normal-mode OUTDATED detail is returned so the message
        // reflects the default mode.
        return online.Status == ConfigStatus.OK ? online : normal;
    }

    private static string BuildIniContent(UpdateMetadata metadata, LaunchMode mode)
    {
        var sb = new StringBuilder();
        // Lines end in a bare LF on every platform; Validate compares this exact text, so changing
        // a line or its order turns existing files OUTDATED.
        sb.Append("[network]\n");
        sb.Append("enabled = true\n");
        sb.Append($"host = {metadata.GameHost}\n");
        sb.Append($"bootstrap_port = {metadata.BootstrapPort}\n");
        sb.Append($"lobby_port = {metadata.LobbyPort}\n");
        sb.Append($"control_port = {metadata.ControlPort}\n");
        sb.Append($"control_alias_port = {metadata.ControlAliasPort}\n");
        sb.Append($"race_port = {metadata.RacePort}\n");
        sb.Append('\n');
        sb.Append("[lan]\n");
        sb.Append("enabled = true\n");
        sb.Append($"host = {metadata.GameHost}\n");
        // The LAN port reuses the bootstrap port rather than a separate metadata value.
        sb.Append($"port = {metadata.BootstrapPort}\n");
        sb.Append("inject_server = true\n");
        sb.Append('\n');
        sb.Append("[patches]\n");
        sb.Append("enabled = true\n");
        sb.Append('\n');
        sb.Append("[logging]\n");
        sb.Append("enabled = true\n");
        sb.Append("udp_trace = false\n");

        // The [launcher] section is appended last, and only in online mode.
        if (mode == LaunchMode.Online)
        {
            sb.Append('\n');
            sb.Append("[launcher]\n");
            sb.Append("mode = online\n");
        }

        return sb.ToString();
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup only
        }
    }
}
