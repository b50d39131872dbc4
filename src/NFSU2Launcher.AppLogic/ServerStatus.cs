namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The game server's reachability: unknown until checked, then online or offline.
/// </summary>
public enum ServerStatus
{
    Unknown,
    Online,
    Offline,
}
