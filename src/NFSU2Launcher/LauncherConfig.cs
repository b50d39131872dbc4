namespace NFSU2Launcher;

public static class LauncherConfig
{
    // Update server base URL.
    public const string UpdateServerBaseUrl = "https://files.example/";

    // Endpoint paths are relative to UpdateServerBaseUrl.
    public const string VersionJsonEndpoint = "version.json";
    /// <summary>
    /// Game executable name, looked up in the game directory.
    /// </summary>
    public const string TargetFileName = "SPEED2.exe";
}
