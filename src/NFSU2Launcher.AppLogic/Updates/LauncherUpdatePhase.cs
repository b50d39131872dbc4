namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// The states the launcher update moves through, from idle and checking to applying or failed.
/// </summary>
public enum LauncherUpdatePhase
{
    Idle,
    Checking,
    UpToDate,
    CheckFailed,
    NotInstallable,
    Available,
    Downloading,
    Verifying,
    Ready,
    Applying,
    Failed,
}
