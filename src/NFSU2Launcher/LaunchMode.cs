namespace NFSU2Launcher;

/// <summary>
/// Selects between a plain launch and a launch with an online sign-in handoff.
/// </summary>
public enum LaunchMode
{
    // Launch SPEED2.exe from the configured game directory.
    Normal,

    // Online grant/handoff.
    Online
}
