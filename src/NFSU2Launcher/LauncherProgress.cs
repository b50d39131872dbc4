namespace NFSU2Launcher;

/// <summary>
/// Progress report emitted while scanning the local install.
/// </summary>
public sealed class LauncherProgress
{
    /// <summary>
    /// One-based: the first entry reports 1, and the last reports Total.
    /// </summary>
    public required int Current { get; init; }
    public required int Total { get; init; }
    public required string Operation { get; init; }
    public string? CurrentFile { get; init; }
}
