namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Reads and writes named 32-bit unsigned values; a read may return null.
/// </summary>
public interface IGameRegistryValues
{
    uint? GetDword(string valueName);
    void SetDword(string valueName, uint value);
}
