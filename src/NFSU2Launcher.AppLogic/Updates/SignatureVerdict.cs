namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Signature check verdict: trusted, invalid, or validly signed by a signer that is not trusted.
/// </summary>
public enum SignatureVerdict
{
    Trusted,
    Invalid,
    UntrustedSigner,
}
