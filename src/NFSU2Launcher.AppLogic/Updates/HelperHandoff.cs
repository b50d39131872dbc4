/*
 * Starts a separate update helper process. It copies the running executable into a new GUID-named
 * folder under the helpers directory, then launches that copy with apply-update arguments. The
 * arguments name the original executable as the target, give this process's id, and carry a fresh
 * random token. Start reports false instead of throwing in four cases: the handoff is unsupported,
 * the built request fails validation, the launch returns no process, or any step throws.
 */
using System.Security.Cryptography;

namespace NFSU2Launcher.AppLogic.Updates;

public sealed record UpdateHandoffRequest(string ReleaseId, string Sha256);

public sealed class HelperHandoff : IUpdateHandoff
{
    IUpdateHost host;
    string? selfPath;
    UpdatePaths paths;

    public HelperHandoff(IUpdateHost host, string? selfPath, UpdatePaths paths)
    {
        this.host = host;
        this.selfPath = selfPath;
        this.paths = paths;
    }

    /// <summary>
    /// This is supported only for a non-null .exe path whose file name is not dotnet and that
    /// UpdateReplacer accepts as a target.
    /// </summary>
    public bool IsSupported => selfPath is not null
        && string.Equals(Path.GetExtension(selfPath), ".exe", StringComparison.OrdinalIgnoreCase)
        && Path.GetFileNameWithoutExtension(selfPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase) is false
        && UpdateReplacer.IsValidTarget(selfPath);

    public bool Start(UpdateHandoffRequest request)
    {
        if (!IsSupported)
        {
            return false;
        }
        try
        {
            string helperDir = Path.Combine(paths.HelpersDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helperDir);
            string helperPath = Path.Combine(helperDir, Path.GetFileName(selfPath!));
            // Overwrite is off; the folder is newly created, so a clash would throw and fall into
            // the catch.
            File.Copy(selfPath!, helperPath, false);
            // 32 random bytes give 64 lowercase hex characters, which is the exact token shape
            // Validate requires; Elevated is false.
            var command = new ApplyUpdateRequest(request.ReleaseId, request.Sha256, selfPath!, Environment.ProcessId, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), paths.Root, false);
            if (command.Validate() is not null)
            {
                return false;
            }
            using IUpdateProcess? helper = host.Launch(helperPath, command.ToArguments());
            return helper is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
