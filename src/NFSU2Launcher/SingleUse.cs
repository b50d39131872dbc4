namespace NFSU2Launcher;

/// <summary>Pure single-use token gating (no UI).</summary>
public sealed class SingleUse
{
    private int _claimed;

    /// <summary>
    /// Atomic exchange: only the first caller across all threads sees 0 and gets true.
    /// </summary>
    public bool TryClaim() => Interlocked.Exchange(ref _claimed, 1) == 0;
}
