/*
 * Turns the update manifest JSON into a typed release record or a short error reason, checking
 * fields in a fixed order and returning on the first failure. Cheap checks on length and origin
 * run before any parsing. The url must be the exact relative path built from releaseId, and is
 * then resolved against the origin and checked again. Malformed JSON is reported as an error
 * result, not thrown.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NFSU2Launcher.AppLogic.Updates;


/// <summary>
/// Parse fills exactly one of Metadata or Error, so IsValid only needs to test Metadata.
/// </summary>
public sealed record MetadataParseResult(LauncherUpdateMetadata? Metadata, string? Error)
{
	public bool IsValid => Metadata is not null;
}

/// <summary>
/// Typed, security-minded reader for the signed launcher-update manifest.
/// </summary>
public static class LauncherUpdateMetadataParser
{
	// Set to 512 MiB: large enough for game-launcher bundles while bounded
	// against hostile metadata.
	public const long MaxSize = 536_870_912;
	/// <summary>
	/// Upper bound on manifest length, checked before JsonDocument.Parse so an oversized document
	/// is never parsed.
	/// </summary>
	public const int MaxMetadataBytes = 64 * 1024;
	/// <summary>
	/// The only url Parse accepts is launcher/&lt;releaseId&gt;/NFSU2Launcher.exe.
	/// </summary>
	public const string ExecutableName = "NFSU2Launcher.exe";

	// Ids form directory and file segments.
	private static readonly Regex ReleaseIdShape = new(
		@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$",
		RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
	// The shape contract rejects any malformed string before traversal checks.
	public static bool IsSafeReleaseId(string? id) =>
		id is not null && ReleaseIdShape.IsMatch(id) &&
		!id.Contains("..", StringComparison.Ordinal);

	/// <summary>
	/// Exactly 64 hex digits in either case; Parse lower-cases the accepted hash, and
	/// TrustedSignerPolicy lower-cases keys itself.
	/// </summary>
	private static readonly Regex Sha256Shape = new(
		@"^[0-9a-fA-F]{64}$",
		RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

	public static bool IsSha256(string? text) => text is not null && Sha256Shape.IsMatch(text);

	public static MetadataParseResult Parse(string json, Uri origin)
	{
		if (string.IsNullOrWhiteSpace(json) || json.Length > MaxMetadataBytes)
			return Fail("metadata empty or too large");
		// Relative url values are resolved against this origin, so it must be absolute https.
		if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps)
			return Fail("update origin must be https");

		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object) return Fail("metadata is not an object");

			// A quoted "1" fails here on ValueKind, not on the value.
			if (!root.TryGetProperty("schema", out var schema) ||
				schema.ValueKind != JsonValueKind.Number ||
				!schema.TryGetInt32(out var schemaInt) ||
				schemaInt != 1) return Fail("unsupported schema");

			var version = Str(root, "version");
			if (version is null || !ReleaseVersion.TryParse(version, out var parsedVersion))
				return Fail("invalid version");

			var id = Str(root, "releaseId");
			if (id is null || !IsSafeReleaseId(id)) return Fail("invalid releaseId");

			var raw = Str(root, "url");
			if (raw is null) return Fail("missing url");
			// The prefix ties every URL to the manifest-declared releaseId.
			if (!string.Equals(raw, $"launcher/{id}/{ExecutableName}", StringComparison.Ordinal))
				return Fail("url is not the release-specific relative path");
			var uri = new Uri(origin, raw);
			if (uri.Scheme != origin.Scheme || uri.Authority != origin.Authority ||
				!uri.AbsolutePath.StartsWith(origin.AbsolutePath, StringComparison.Ordinal))
				return Fail("url escapes the update origin");

			var hash = Str(root, "sha256");
			if (hash is null || !IsSha256(hash)) return Fail("invalid sha256");

			// Size must be a whole number from 1 to MaxSize; 0, negatives and 536870913 are
			// rejected.
			if (!root.TryGetProperty("size", out var sizeEl) ||
				sizeEl.ValueKind != JsonValueKind.Number ||
				!sizeEl.TryGetInt64(out var size) || size is <= 0 or > MaxSize)
				return Fail("invalid size");

			if (!root.TryGetProperty("installable", out var installEl) ||
				installEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
				return Fail("invalid installable");
			var installable = installEl.GetBoolean();

			// Non-installable releases may omit signature; installable ones need an object whose
			// required is the literal true.
			if (installable &&
				(!root.TryGetProperty("signature", out var signatureEl) ||
				 signatureEl.ValueKind != JsonValueKind.Object ||
				 !signatureEl.TryGetProperty("required", out var requiredSignature) ||
				 requiredSignature.ValueKind != JsonValueKind.True))
				return Fail("installable release must require a signature");

			return new MetadataParseResult(
				new LauncherUpdateMetadata(parsedVersion, id, uri, hash.ToLowerInvariant(), size, installable),
				null);
		}
		catch (JsonException) { return Fail("malformed json"); }
	}

	/// <summary>
	/// Missing or non-string properties yield null, so a numeric version is reported as invalid
	/// instead of throwing.
	/// </summary>
	private static string? Str(JsonElement obj, string name) =>
		obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
	private static MetadataParseResult Fail(string why) => new(null, why);
}
