/*
 * Lists the primary display's modes through EnumDisplaySettingsW and keeps one entry per width and
 * height, whatever the colour depth or refresh rate. The sizes come back in ascending order, and
 * only those that Resolution reports as valid are returned.
 */
using System.Runtime.InteropServices;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Services;

/// <summary>
/// The primary display's resolutions, one entry per size whatever its colour depths and refresh
/// rates, read with EnumDisplaySettings.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDisplayModeProvider : IDisplayModeProvider
{
    public IReadOnlyList<Resolution> GetResolutions()
    {
        // The SortedSet drops a size that repeats across depths and rates, and it orders sizes by
        // width and then height, so (1280, 720) comes before (1920, 1080).
        var found = new SortedSet<(int Width, int Height)>();
        // The native call reads dmSize to learn which DEVMODE layout it was given, so dmSize must
        // be set before the first call.
        var mode = new DevMode { dmSize = (ushort)Marshal.SizeOf<DevMode>() };
        // A null device name asks for the current display, and the first index for which the call
        // returns false ends the loop.
        for (var index = 0; EnumDisplaySettings(null, index, ref mode); index++)
        {
            found.Add(((int)mode.dmPelsWidth, (int)mode.dmPelsHeight));
        }

        // Validity is checked after duplicates are removed, so each rejected size is tested only
        // once.
        return found
            .Select(size => new Resolution(size.Width, size.Height))
            .Where(resolution => resolution.IsValid)
            .ToList();
    }

    /// <summary>DEVMODEW, display variant; field order and sizes follow the native layout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
        public uint dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNumber, ref DevMode devMode);
}
