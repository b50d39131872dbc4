namespace NFSU2Launcher.AppLogic;

/// <summary>Server state as reported by the launcher server's metadata.</summary>
public sealed record ServerState(
    ServerStatus Status,
    bool HasMetadata,
    string? BaseUrl,
    string? Channel,
    string? Version,
    string? GameHost,
    int BootstrapPort,
    int ManifestEntryCount,
    bool OnlineLoginOffered,
    string? Error);
