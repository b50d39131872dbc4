using System.Collections.Generic;

namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Conversion between the registry's unsigned DWORDs and signed integers.
/// </summary>
public static class RegistryDword
{
    /// <summary>
    /// Unchecked, so -1 becomes 0xFFFF_FFFF and converts back to -1 without an overflow exception.
    /// </summary>
    public static uint FromSigned(int value) => unchecked((uint)value);

    public static int ToSigned(uint value) => unchecked((int)value);
}

/// <summary>
/// The mappings between what the form shows and what the game and the fix actually store.
/// </summary>
public static class GraphicsMappings
{
    public const uint FsaaOff = 0u;
    public const uint FsaaMaximum = 3u;

    /// <summary>
    /// Special FPS limit values: follow the monitor's refresh rate, double it, or no cap.
    /// </summary>
    public const int FpsMonitorRefreshRate = -1;
    public const int FpsDoubleRefreshRate = -2;
    public const int FpsUnlimited = 0;

    /// <summary>
    /// Ceiling of a user-editable custom FPS value.
    /// </summary>
    public const int MaxCustomFps = 1000;

    public static bool IsValidFpsLimit(int value) =>
        value is FpsMonitorRefreshRate or FpsDoubleRefreshRate
        or >= FpsUnlimited and <= MaxCustomFps;

    public static int ToWindowedMode(DisplayModeChoice mode) => (int)mode;

    public static bool TryDisplayMode(int windowedMode, out DisplayModeChoice mode)
    {
        mode = (DisplayModeChoice)windowedMode;
        // 3 is excluded. The cast has already happened, so mode holds an undefined value whenever
        // this returns false.
        return mode is DisplayModeChoice.Fullscreen or DisplayModeChoice.Borderless
            or DisplayModeChoice.Windowed or DisplayModeChoice.BorderlessFullscreen;
    }

    /// <summary>
    /// FSAA and the INI <c>SMAA</c> toggle are stored as one of three pairs: Off is FSAA 0 +
    /// SMAA 0, SMAA is FSAA 0 + SMAA 1, and Maximum is FSAA 3 + SMAA 0.
    /// </summary>
    public static (uint Fsaa, int Smaa) ToAntiAliasing(AntiAliasingChoice choice)
    {
        return choice switch
        {
            AntiAliasingChoice.Off => (FsaaOff, 0),
            AntiAliasingChoice.Smaa => (FsaaOff, 1),
            AntiAliasingChoice.GameMaximum => (FsaaMaximum, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(choice)),
        };
    }

    /// <summary>Null when the pair is not one this control models.</summary>
    public static AntiAliasingChoice? FromAntiAliasing(uint? fsaa, int? smaa)
    {
        if (fsaa == FsaaOff && smaa == 0)
        {
            return AntiAliasingChoice.Off;
        }

        if (fsaa == FsaaOff && smaa == 1)
        {
            return AntiAliasingChoice.Smaa;
        }

        if (fsaa == FsaaMaximum && smaa == 0)
        {
            return AntiAliasingChoice.GameMaximum;
        }

        // Any pair with a missing side, or with FSAA 1 or 2, lands here. The conflicting pair 3 +
        // 1 does too.
        return null;
    }

    /// <summary>
    /// FSAA at maximum together with SMAA 1 in the fix file.
    /// </summary>
    public static bool IsConflictingAntiAliasing(uint? fsaa, int? smaa) =>
        fsaa == FsaaMaximum && smaa == 1;

    /// <summary>The FPS limit presets, ordered as listed. <see cref="IsValidFpsLimit"/> is the acceptance rule.</summary>
    public static readonly IReadOnlyList<int> FpsPresets = [FpsMonitorRefreshRate, FpsUnlimited, 60, 120, 144, 165, 240];
}
