namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Fetches update metadata as text and downloads a file of a known size into a stream.
/// </summary>
public interface ILauncherUpdateSource
{
    Task<string> FetchMetadataAsync(CancellationToken ct);
    Task DownloadAsync(Uri url, Stream destination, long expectedSize, CancellationToken ct);
}
