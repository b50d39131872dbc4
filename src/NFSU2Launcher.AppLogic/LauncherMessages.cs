namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Fixed message texts for the user: one asks for administrator access, the other reports a game
/// folder that can't be written to.
/// </summary>
public static class LauncherMessages
{
    public const string AdministratorRequired = "Administrator access is required to update this game installation.";
    public const string GameFolderNotWritable = "The game folder can't be written to. Check that it exists and isn't read-only.";
}
