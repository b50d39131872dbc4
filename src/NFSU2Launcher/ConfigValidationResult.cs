namespace NFSU2Launcher;

/// <summary>
/// Result of the read-only config probe: a status and an optional human-readable detail.
/// </summary>
public sealed class ConfigValidationResult
{
    /// <summary>The config state.</summary>
    public required ConfigStatus Status { get; init; }

    /// <summary>Optional detail for non-OK states.</summary>
    public string? Detail { get; init; }
}
