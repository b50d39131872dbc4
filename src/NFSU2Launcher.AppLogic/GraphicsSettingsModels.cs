namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The settings an apply writes; a null member is left as it is.
/// </summary>
public sealed class GraphicsChange
{
    public Resolution? Resolution { get; set; }
    public DisplayModeChoice? DisplayMode { get; set; }
    public AntiAliasingChoice? AntiAliasing { get; set; }
    public int? FpsLimit { get; set; }
    public bool? ConsoleGamma { get; set; }
    public HudFovChoice? HudFov { get; set; }

    public bool IsEmpty => Resolution is null && !NeedsIni;

    /// <summary>
    /// Every setting but the resolution touches the widescreen fix's INI; anti-aliasing does too,
    /// since its SMAA half lives there.
    /// </summary>
    public bool NeedsIni =>
        DisplayMode is not null || AntiAliasing is not null || FpsLimit is not null
        || ConsoleGamma is not null || HudFov is not null;
}

/// <summary>
/// The stored values as read, null where a value is absent or unreadable.
/// </summary>
public sealed class GraphicsSnapshot
{
    public uint? RacingResolutionRaw { get; init; }
    public uint? FsaaLevel { get; init; }
    public int? WindowedMode { get; init; }
    public int? FpsLimit { get; init; }
    public int? ConsoleGamma { get; init; }
    public int? Smaa { get; init; }
    public int? FixHud { get; init; }
    public int? FixFov { get; init; }

    public bool AntiAliasingConflict => GraphicsMappings.IsConflictingAntiAliasing(FsaaLevel, Smaa);
}

public sealed record GraphicsLoadResult(GraphicsLoadStatus Status, GraphicsSnapshot Snapshot);

public sealed record GraphicsSaveResult(bool Success, GraphicsSaveError Error)
{
    public static GraphicsSaveResult Saved { get; } = new(true, GraphicsSaveError.None);

    public static GraphicsSaveResult Fail(GraphicsSaveError error) => new(false, error);
}
