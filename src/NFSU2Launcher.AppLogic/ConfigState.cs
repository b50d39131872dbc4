namespace NFSU2Launcher.AppLogic;

/// <summary>Launch configuration status.</summary>
public sealed record ConfigState(ConfigStatus? Status);
