namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The long-running launcher operation under way, or None when nothing is running.
/// </summary>
public enum OperationKind
{
    None,
    RefreshingServer,
    SigningIn,
    Checking,
    Repairing,
    Playing,
    PlayingOnline,
}
