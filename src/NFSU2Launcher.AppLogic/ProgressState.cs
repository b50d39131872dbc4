namespace NFSU2Launcher.AppLogic;

/// <summary>Update progress.</summary>
public sealed record ProgressState(int Current, int Total)
{
    /// <summary>No operation in progress.</summary>
    public static ProgressState Idle { get; } = new(0, 0);
}
