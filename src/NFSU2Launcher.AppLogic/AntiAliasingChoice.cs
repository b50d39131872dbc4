/*
 * Three anti-aliasing settings to choose from: off, SMAA, or the game's maximum.
 */
namespace NFSU2Launcher.AppLogic;

public enum AntiAliasingChoice
{
    Off,
    Smaa,
    GameMaximum,
}
