namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Reasons a graphics save can fail, from bad input and INI problems to access and write errors.
/// </summary>
public enum GraphicsSaveError
{
    None,
    NothingToSave,
    IniMissing,
    IniMalformed,
    IniUnreadable,
    InvalidValue,
    ConflictingAntiAliasing,
    AccessDenied,
    WriteFailed,
}
