using System.IO;
using NFSU2Launcher.AppLogic.Updates;

namespace NFSU2Launcher.UI.Services.Updates;

/// <summary>
/// Composition root seam for the update system.  Assembles the application service from concrete
/// platform adapters, using the Windows-only adapters only on Windows.
/// </summary>
public static class UpdateComposition
{
    /// <summary>
    /// Assembles the verifier from the platform adapter and the built-in release policy.
    /// </summary>
    public static CandidateVerifier CreateVerifier()
    {
        // Off Windows the stub verifier is used, so candidates cannot pass signature checks there.
        IAuthenticodeVerifier authenticode = OperatingSystem.IsWindows()
            ? new WindowsAuthenticodeVerifier()
            : new UnavailableAuthenticodeVerifier();
        return new CandidateVerifier(
            new CandidateSignatureValidator(authenticode, LauncherUpdateChannel.CreatePolicy()));
    }

    /// <summary>
    /// Assembles the application service from its concrete dependencies.
    /// </summary>
    public static LauncherUpdateService CreateService(
        ReleaseVersion current, UpdatePaths paths)
    {
        // Both the service and the download source receive the same base address.
        Uri address = new(LauncherUpdateChannel.Origin);
        return new LauncherUpdateService(
            address,
            current,
            paths,
            new HttpLauncherUpdateSource(address),
            CreateVerifier(),
            new HelperHandoff(new ProcessUpdateHost(), Environment.ProcessPath, paths));
    }

    /// <summary>
    /// Helper-mode entry for applying a staged update.  Runs the update helper with a plain-text log
    /// in the updates directory.
    /// </summary>
    public static int RunHelper(ApplyUpdateRequest request)
    {
        // An empty path is passed when the executable location is unknown.
        string self = Environment.ProcessPath ?? string.Empty;
        UpdateHelper helper = new(new ProcessUpdateHost(), CreateVerifier(),
            UpdateHelperOptions.Default(self), null, AppendLog(request.UpdatesRoot, request.Elevated));
        return helper.Run(request);
    }

    /// <summary>
    /// Creates a plain-text appending log sink rooted at the updates directory.  Lines are prefixed with
    /// an ISO timestamp; when requested via <paramref name="elevated"/>, every line is tagged so
    /// the trail stays unambiguous after crossing the UAC boundary.
    /// </summary>
    private static Action<string>? AppendLog(string updatesRoot, bool elevated)
    {
        // An invalid updates root yields no log sink instead of failing the helper.
        UpdatePaths.TryCreate(updatesRoot, out UpdatePaths? paths);
        if (paths is null) return null;
        string prefix = elevated ? "[elevated] " : string.Empty;
        return line =>
        {
            // Recreated on every write in case the directory was removed while the helper ran.
            Directory.CreateDirectory(paths.Root);
            // UTC round-trip timestamps keep lines ordered across elevated and unelevated runs.
            File.AppendAllText(paths.LogPath, $"{DateTime.UtcNow:O} {prefix}{line}{Environment.NewLine}");
        };
    }
}
