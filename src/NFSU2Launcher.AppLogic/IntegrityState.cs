namespace NFSU2Launcher.AppLogic;

/// <summary>Counts carried by the Integrity panel.</summary>
public sealed record IntegritySummary(int Managed, int Ok, int Missing, int Changed, int Unsafe, int Errors)
{
    /// <summary>
    /// Ok and Managed are ignored; any missing, changed, unsafe or error count makes the summary
    /// unclean.
    /// </summary>
    public bool IsClean => Missing == 0 && Changed == 0 && Unsafe == 0 && Errors == 0;
}

/// <summary>Integrity footer/indicator: overall health plus the counts.</summary>
public sealed record IntegrityState(HealthState Health, IntegritySummary Counts);
