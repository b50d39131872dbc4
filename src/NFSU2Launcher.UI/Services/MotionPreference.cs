using System.Runtime.InteropServices;

namespace NFSU2Launcher.UI.Services;

/// <summary>
/// Windows' "Animate controls/windows" accessibility preference.  Avalonia has no cross-platform
/// equivalent, so this reads the Win32 setting.
/// </summary>
public static class MotionPreference
{
    /// <summary>
    /// SPI_GETCLIENTAREAANIMATION: writes a BOOL into the int passed by reference.
    /// </summary>
    private const uint SpiGetClientAreaAnimation = 0x1042;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

    /// <summary>True when animations are disabled.  Fails safe to normal motion elsewhere.</summary>
    public static bool ReducedMotion
    {
        get
        {
            // Off Windows there is no such setting, so normal motion is reported.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                // Starting at 1 means a call that fails without writing leaves animations treated
                // as enabled.
                int enabled = 1;
                // Reduced motion is reported only when the call succeeds and the setting reads as
                // off.
                return SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref enabled, 0) && enabled == 0;
            }
            catch { return false; }
        }
    }
}
