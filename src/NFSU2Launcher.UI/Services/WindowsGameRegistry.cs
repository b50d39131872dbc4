/*
 * Reads and writes DWORD values under one fixed HKCU key and converts between the registry's
 * signed storage and unsigned values through RegistryDword. The unavailable variant reads null and
 * throws on write.
 */
using Microsoft.Win32;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Services;

/// <summary>
/// HKCU NFSU2 graphics values.  DWORD data is two's-complement, and values are read without
/// environment-variable expansion.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGameRegistry : IGameRegistryValues
{
    public const string KeyPath = @"Software\EA GAMES\Need for Speed Underground 2";

    public uint? GetDword(string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
        // A missing key or value yields null.
        if (key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } value)
            return null;
        // Values of other kinds yield null. This check is what makes the int cast below valid.
        if (key.GetValueKind(valueName) != RegistryValueKind.DWord) return null;
        return RegistryDword.FromSigned((int)value);
    }

    public void SetDword(string valueName, uint value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
        // CreateSubKey creates the key if it is missing. The value is stored in signed form as a
        // DWORD.
        key.SetValue(valueName, RegistryDword.ToSigned(value), RegistryValueKind.DWord);
    }
}

public sealed class UnavailableGameRegistry : IGameRegistryValues
{
    public uint? GetDword(string valueName) => null;
    public void SetDword(string valueName, uint value) =>
        throw new PlatformNotSupportedException("The NFSU2 graphics registry is only available on Windows.");
}
