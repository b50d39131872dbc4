namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Résultat d'un lancement élevé : issue de l'élévation et processus lancé.
/// </summary>
public sealed record ElevatedLaunch(ElevationOutcome Outcome, IUpdateProcess Process);
