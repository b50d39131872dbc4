namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Result of loading graphics settings: OK, or an INI that is missing, malformed or unreadable.
/// </summary>
public enum GraphicsLoadStatus
{
    Ok,
    IniMissing,
    IniMalformed,
    IniUnreadable,
}
