namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Vérifie une charge : taille AVANT hash (le fichier n'est jamais lu au-delà
/// d'une taille attendue incohérente), SHA-256, puis signeur.
/// </summary>
public sealed class CandidateVerifier
{
    private readonly CandidateSignatureValidator _signatures;
    public CandidateVerifier(CandidateSignatureValidator signatures) => _signatures = signatures;

    public CandidateCheck Verify(string path, string expectedSha256, long? expectedSize = null)
    {
        string hash;
        try
        {
            // FileShare.Read seul : personne ne peut reécrire la charge
            // pendant la lecture de son hash.
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Size is checked before hashing, so a file of the wrong length is never read in full.
            if (expectedSize is { } size && stream.Length != size)
                return CandidateCheck.SizeMismatch;
            hash = FileHash.Sha256Hex(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked, missing or unreadable file is reported as Missing rather than thrown.
            return CandidateCheck.Missing;
        }

        // The signature is checked only once the content matches the expected hash.
        if (!FileHash.Matches(hash, expectedSha256))
            return CandidateCheck.HashMismatch;

        return _signatures.Validate(path) switch
        {
            SignatureVerdict.Trusted => CandidateCheck.Ok,
            SignatureVerdict.UntrustedSigner => CandidateCheck.SignatureUntrusted,
            _ => CandidateCheck.SignatureInvalid,
        };
    }
}
