namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Externally observable, typed summary of Authenticode policy evaluation.
/// An OS-trusted signature without a trusted signer key is distinct from tampering.
/// </summary>
public sealed record AuthenticodeResult(
	bool OsTrusted, string? SignerPublicKeySha256, string? Detail = null);

/// <summary>
/// Placeholder verifier: performs no Authenticode check. Returns an explicit
/// detail so an unverified candidate cannot look like a signer mismatch in
/// logs.
/// </summary>
public sealed class UnavailableAuthenticodeVerifier : IAuthenticodeVerifier
{
	public AuthenticodeResult Verify(string path) => new(false, null, "authenticode verification unavailable");
}

/// <summary>
/// The release-key trust list. Empty means no candidate is approved: a populated
/// but wrong list fails closed.
/// </summary>
public sealed class TrustedSignerPolicy
{
	public static TrustedSignerPolicy Production { get; } =
		new(TrustedSigners.ProductionPublicKeySha256);

	private readonly HashSet<string> _keys;

	/// <summary>
	/// Malformed entries are silently dropped, and the rest are lower-cased so lookups are
	/// case-insensitive.
	/// </summary>
	public TrustedSignerPolicy(IEnumerable<string> publicKeySha256Hex)
		=> _keys = new(publicKeySha256Hex
			.Where(LauncherUpdateMetadataParser.IsSha256)
			.Select(k => k.ToLowerInvariant()), StringComparer.Ordinal);

	/// <summary>
	/// A null signer key is never trusted, even when the list is populated.
	/// </summary>
	public bool IsTrusted(string? signerPublicKeySha256) =>
		signerPublicKeySha256 is not null &&
		_keys.Contains(signerPublicKeySha256.ToLowerInvariant());
}
