/*
 * Sorts a candidate file into three verdicts from its Authenticode check. A verifier exception or
 * an operating-system-untrusted signature gives Invalid, before the signer policy is ever
 * consulted.
 */
namespace NFSU2Launcher.AppLogic.Updates;

public sealed class CandidateSignatureValidator
{
    IAuthenticodeVerifier verifier;
    TrustedSignerPolicy policy;

    public CandidateSignatureValidator(IAuthenticodeVerifier verifier, TrustedSignerPolicy policy)
    {
        this.verifier = verifier;
        this.policy = policy;
    }

    public SignatureVerdict Validate(string path)
    {
        AuthenticodeResult result;
        try
        {
            result = verifier.Verify(path);
        }
        catch (Exception)
        {
            return SignatureVerdict.Invalid;
        }
        if (!result.OsTrusted)
        {
            return SignatureVerdict.Invalid;
        }
        // A signature the OS trusts is only Trusted when the policy accepts the SHA-256 of the
        // signer's public key; otherwise it is UntrustedSigner.
        return policy.IsTrusted(result.SignerPublicKeySha256) ? SignatureVerdict.Trusted : SignatureVerdict.UntrustedSigner;
    }
}
