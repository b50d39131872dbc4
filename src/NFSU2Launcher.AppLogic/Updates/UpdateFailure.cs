namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Why a launcher update did not finish: a download, check, handover or support failure.
/// </summary>
public enum UpdateFailure
{
    None,
    Download,
    Size,
    Hash,
    Signature,
    UntrustedSigner,
    Handoff,
    Unsupported,
}
