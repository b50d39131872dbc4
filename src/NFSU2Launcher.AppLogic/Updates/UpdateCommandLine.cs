/*
 * Builds and reads the helper's command line. ApplyUpdateRequest validates its fields and renders
 * them as an argument list, and UpdateCommandLine.Parse maps process arguments back to a
 * LauncherCommand. Parse gives ApplyUpdateCommand only when four things hold: an apply switch
 * comes first, each of the six required options appears once with a value, the parent id parses,
 * and Validate passes. Any other argument list is a NormalStart.
 */
using System.Text.RegularExpressions;

namespace NFSU2Launcher.AppLogic.Updates;

public sealed record ApplyUpdateRequest(string ReleaseId, string Sha256, string Target, int ParentPid, string Token, string UpdatesRoot, bool Elevated)
{
    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase letters fail.
    /// </summary>
    static readonly Regex TokenShape = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public static bool IsValidToken(string? token)
    {
        return token is not null && TokenShape.IsMatch(token);
    }

    /// <summary>
    /// Returns a name for the first failing field in this order, or null when every check passes.
    /// </summary>
    public string? Validate()
    {
        if (!LauncherUpdateMetadataParser.IsSafeReleaseId(ReleaseId))
        {
            return "release id";
        }
        if (!LauncherUpdateMetadataParser.IsSha256(Sha256))
        {
            return "sha256";
        }
        if (!IsValidToken(Token))
        {
            return "token";
        }
        if (ParentPid <= 0)
        {
            return "parent pid";
        }
        if (!UpdatePaths.TryCreate(UpdatesRoot, out _))
        {
            return "updates root";
        }
        if (!UpdatePaths.IsPlainAbsoluteLocalPath(Target))
        {
            return "target";
        }
        if (!string.Equals(Path.GetExtension(Target), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return "target extension";
        }
        return null;
    }

    /// <summary>
    /// The switch comes first, followed by six name/value pairs matching Required, which gives the
    /// 13 arguments ParseApply demands.
    /// </summary>
    public IReadOnlyList<string> ToArguments()
    {
        return
        [
            Elevated ? UpdateCommandLine.ApplyElevated : UpdateCommandLine.Apply,
            "--release-id", ReleaseId,
            "--sha256", Sha256,
            "--target", Target,
            "--parent-pid", ParentPid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--token", Token,
            "--updates-root", UpdatesRoot
        ];
    }
}

public abstract record LauncherCommand;
public sealed record NormalStart(string? HealthToken) : LauncherCommand;
public sealed record ApplyUpdateCommand(ApplyUpdateRequest Request) : LauncherCommand;
public sealed record InvalidUpdateCommand(string Reason) : LauncherCommand;

public static class UpdateCommandLine
{
    public const string Apply = "--apply-update";
    public const string ApplyElevated = "--apply-update-elevated";
    public const string HealthToken = "--update-health-token";
    static readonly string[] Required = { "--release-id", "--sha256", "--target", "--parent-pid", "--token", "--updates-root" };

    public static LauncherCommand Parse(string[] args)
    {
        if (args.Length > 0 && (args[0] == Apply || args[0] == ApplyElevated))
        {
            return ParseApply(args);
        }
        // A health token counts only as the sole option; a malformed token still starts normally,
        // with null.
        if (args.Length == 2 && args[0] == HealthToken)
        {
            return new NormalStart(ApplyUpdateRequest.IsValidToken(args[1]) ? args[1] : null);
        }
        return new NormalStart(null);
    }

    static LauncherCommand ParseApply(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Exactly 13 arguments guarantees that args[i + 1] exists inside the loop.
        if (args.Length != 1 + (Required.Length * 2))
        {
            return new InvalidUpdateCommand("argument count");
        }
        for (int i = 1; i < args.Length; i += 2)
        {
            // TryAdd rejects repeats, so 13 arguments must hold each required name exactly once,
            // and the lookups below cannot miss.
            if (!Required.Contains(args[i]) || !values.TryAdd(args[i], args[i + 1]))
            {
                return new InvalidUpdateCommand("unknown or duplicate argument");
            }
        }
        // NumberStyles.None accepts digits only, so "-5", " 5" and overflowing values fail here;
        // "0" parses but Validate rejects it.
        if (!int.TryParse(values["--parent-pid"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int pid))
        {
            return new InvalidUpdateCommand("parent pid");
        }
        // Only the hash is lowercased before validation, so uppercase hex is accepted there, while
        // the token must already be lowercase.
        var request = new ApplyUpdateRequest(values["--release-id"], values["--sha256"].ToLowerInvariant(), values["--target"], pid, values["--token"], values["--updates-root"], args[0] == ApplyElevated);
        string? reason = request.Validate();
        return reason is null ? new ApplyUpdateCommand(request) : new InvalidUpdateCommand(reason);
    }
}
