namespace NFSU2Launcher;

/// <summary>
/// Outcome of one repair run; RepairedCount and FailedCount always sum to NeedingRepairCount.
/// </summary>
public sealed class RepairResult
{
    public required int NeedingRepairCount { get; init; }
    public required int RepairedCount { get; init; }
    public required int FailedCount { get; init; }
    public required List<RepairFileResult> Results { get; init; }
}

/// <summary>One repaired file; Reason explains a failure or a preserved user file.</summary>
public sealed class RepairFileResult
{
    public required string ManifestPath { get; init; }
    public required bool Success { get; init; }
    public string? Reason { get; init; }
}
