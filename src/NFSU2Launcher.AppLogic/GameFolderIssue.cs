namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Problems found in a game folder; besides None, only a missing executable is named.
/// </summary>
public enum GameFolderIssue
{
    None,
    MissingExecutable,
}
