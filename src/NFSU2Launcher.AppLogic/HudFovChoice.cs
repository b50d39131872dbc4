namespace NFSU2Launcher.AppLogic;

/// <summary>
/// HUD field-of-view options: a modern widescreen layout or the game's original one.
/// </summary>
public enum HudFovChoice
{
    ModernWidescreen,
    Original,
}
