namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Results of checking a downloaded candidate: OK, or missing, wrong size, wrong hash, or a bad
/// signature.
/// </summary>
public enum CandidateCheck
{
    Ok,
    Missing,
    SizeMismatch,
    HashMismatch,
    SignatureInvalid,
    SignatureUntrusted,
}
