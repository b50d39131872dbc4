namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Display modes with explicit numeric values; 3 has no member, so the values jump from 2 to 4.
/// </summary>
public enum DisplayModeChoice
{
    Fullscreen = 0,
    Borderless = 1,
    Windowed = 2,
    BorderlessFullscreen = 4,
}
