namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>Métadonnées du canal de mise à jour du launcher.</summary>
public sealed record LauncherUpdateMetadata(
    ReleaseVersion Version,
    string ReleaseId,
    Uri DownloadUri,
    string Sha256,
    long Size,
    bool Installable);
