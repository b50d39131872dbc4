/*
 * Bundles the collaborators the launcher logic calls as init-only properties. Settings storage and
 * the online launch coordinator must be supplied; client factories, clock, game-folder detection
 * and validation, write probing and launch preparation default to production implementations.
 * CreateDefault builds the production set, using a JSON settings store when none is given.
 */
using System;

namespace NFSU2Launcher.AppLogic;

/// <summary>Injectable glue so tests can substitute every network/process boundary.</summary>
public sealed class LauncherApplicationDependencies
{
    public required ILauncherSettingsStore Settings { get; init; }

    public required OnlineLaunchCoordinator OnlineLaunch { get; init; }

    // Factories create a client per base URL.
    public Func<string, UpdateClient> CreateUpdateClient { get; init; } = baseUrl => new UpdateClient(baseUrl);

    public Func<string, LauncherApiClient> CreateApiClient { get; init; } = baseUrl => new LauncherApiClient(baseUrl);

    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Defaults to the locator, which returns null off Windows or when no candidate folder is
    /// valid.
    /// </summary>
    public Func<string?> DetectGameDirectory { get; init; } = DefaultGameDirectoryLocator.Detect;

    public Func<string, bool> IsValidGameDirectory { get; init; } = GameInstallation.IsValid;

    public Func<string, WriteAccess> ProbeWriteAccess { get; init; } = GameDirectoryAccess.Probe;

    public Func<string, System.Collections.Generic.IReadOnlyList<ManifestEntry>, LocalScanResult, UpdateMetadata, LaunchMode, GameLaunchResult> PrepareLaunch { get; init; } =
        (directory, entries, scan, metadata, mode) => GameLauncher.Prepare(directory, entries, scan, metadata, mode);

    public static LauncherApplicationDependencies CreateDefault(ILauncherSettingsStore? settings = null) =>
        new()
        {
            Settings = settings ?? new JsonLauncherSettingsStore(null),
            OnlineLaunch = new OnlineLaunchCoordinator(
                shortName =>
                {
                    // The check runs inside the pipe factory, so the exception arises only when a
                    // grant server is requested, not when dependencies are built.
                    if (!OperatingSystem.IsWindows())
                    {
                        throw new PlatformNotSupportedException("ONLINE requires Windows.");
                    }
                    return NamedPipeGrantServer.Create(shortName);
                },
                new ProcessGameStarter(),
                null,
                null)
        };
}
