using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NFSU2Launcher;

/// <summary>
/// Controlled launcher for SPEED2.exe.
/// The only code that runs the game. Launches directly with the game folder as
/// the working directory, shell-launching the resolved path of the manifest's
/// SPEED2.exe entry — never once-over-the-whole-folder for the first .exe.
/// </summary>
public static class GameLauncher
{
    /// <summary>
    /// Verifies the install scan and the config state (both must be OK), then
    /// launches SPEED2.exe. Never falls back to a different executable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static GameLaunchResult Launch(
        string gameDirectory,
        IReadOnlyList<ManifestEntry> entries,
        LocalScanResult scanResult,
        UpdateMetadata metadata)
    {
        // Launch always checks against Normal mode; a file written for Online mode fails here as
        // OUTDATED.
        var prepared = Prepare(gameDirectory, entries, scanResult, metadata, LaunchMode.Normal);
        if (!prepared.Success)
        {
            return prepared;
        }

        // ExecutablePath is always set when Prepare succeeds.
        return StartNormal(prepared.ExecutablePath!, gameDirectory);
    }

    /// <summary>
    /// Clears the inherited locator, then shell-launches exactly
    /// <paramref name="exePath"/> with the game directory as working directory.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static GameLaunchResult StartNormal(string exePath, string gameDirectory)
    {
        try
        {
            // A leftover locator in the launcher's own environment would leak into the
            // child despite us not setting it, so we clear it from the launcher's env.
            GrantPipeProtocol.ClearInheritedLocator();
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetFullPath(gameDirectory),
                UseShellExecute = true,
            };
            // Success only means the process started; a game that exits at once is still reported
            // as launched.
            Process.Start(startInfo)?.Dispose();
            return new GameLaunchResult { Success = true, Message = "Launched SPEED2.exe." };
        }
        catch (Exception ex)
        {
            return Failure($"Failed to launch SPEED2.exe: {ex.Message}");
        }
    }

    /// <summary>
    /// Everything <see cref="Launch"/> does before actually starting the process
    /// (preflight, executable resolution, platform gate). <paramref name="mode"/>
    /// rides through to <see cref="GameConfigWriter.Validate(string, UpdateMetadata, LaunchMode)"/>,
    /// so the config is re-validated against exactly the mode about to
    /// be launched with.
    /// </summary>
    public static GameLaunchResult Prepare(
        string gameDirectory,
        IReadOnlyList<ManifestEntry> entries,
        LocalScanResult scanResult,
        UpdateMetadata metadata,
        LaunchMode mode = LaunchMode.Normal)
    {
        // Any nonzero count blocks launch, so one changed file is enough to refuse.
        if (scanResult.MissingCount > 0
            || scanResult.ChangedCount > 0
            || scanResult.UnsafeCount > 0
            || scanResult.ErrorCount > 0)
        {
            return Failure(
                "Refusing to launch: installation is not healthy "
                + $"(MISSING={scanResult.MissingCount}, CHANGED={scanResult.ChangedCount}, "
                + $"UNSAFE={scanResult.UnsafeCount}, ERROR={scanResult.ErrorCount}). "
                + "Run --repair first.");
        }

        // --play re-validates the single on-disk config immediately
        // before launch, against exactly the mode it is about to run in.
        var config = GameConfigWriter.Validate(gameDirectory, metadata, mode);
        if (config.Status != ConfigStatus.OK)
        {
            var detail = string.IsNullOrEmpty(config.Detail)
                ? string.Empty
                : $" ({config.Detail})";
            return Failure(
                "Refusing to launch: multiplayer configuration is "
                + $"CONFIG {config.Status}{detail}. "
                + "Run --configure first.");
        }

        // Matches SPEED2.exe at the root or as the last segment of any subfolder path,
        // case-insensitively; the first such entry in manifest order wins.
        var spec = entries.FirstOrDefault(e =>
            string.Equals(e.Path, LauncherConfig.TargetFileName, StringComparison.OrdinalIgnoreCase)
            || e.Path.EndsWith("/" + LauncherConfig.TargetFileName, StringComparison.OrdinalIgnoreCase));
        if (spec is null)
        {
            return Failure("Refusing to launch: SPEED2.exe is not a managed manifest entry.");
        }

        // Resolve the game launch target from the manifest path, run through the
        // shared allowlist — never once-over-the-whole-folder for the first .exe.
        var fullPath = LocalInstallScanner.ResolveSafePath(gameDirectory, spec.Path);
        if (fullPath is null)
        {
            return Failure("Refusing to launch: SPEED2.exe manifest path failed safety validation.");
        }

        // Checked after path resolution so the message shows the resolved location.
        if (!System.IO.File.Exists(fullPath))
        {
            return Failure($"Refusing to launch: SPEED2.exe was not found at {fullPath}.");
        }

        // Native Windows launch only — no Wine, no Proton.
        if (!OperatingSystem.IsWindows())
        {
            return Failure(
                "Refusing to launch: --play is only supported on Windows. "
                + $"This process is running on {RuntimeInformation.OSDescription}.");
        }

        return new GameLaunchResult { Success = true, Message = "Ready to launch.", ExecutablePath = fullPath };
    }

    private static GameLaunchResult Failure(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>
/// Result of launching the game. Success means the process was started, not that
/// the game finished.
/// </summary>
public sealed class GameLaunchResult
{
    /// <summary>True when the step succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>A human-readable status or error message.</summary>
    public required string Message { get; init; }

    /// <summary>
    /// The verified <c>SPEED2.exe</c> path, set by <see cref="GameLauncher.Prepare"/>
    /// on success.
    /// </summary>
    public string? ExecutablePath { get; init; }
}
