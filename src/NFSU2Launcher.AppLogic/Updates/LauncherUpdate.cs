using System.Text.RegularExpressions;

namespace NFSU2Launcher.AppLogic.Updates;


/// <summary>
/// Ordered by Major, then Minor, then Patch, so 1.10.0 sorts above 1.9.9 because components compare
/// as numbers, not text.
/// </summary>
public readonly record struct ReleaseVersion(int Major, int Minor, int Patch) : IComparable<ReleaseVersion>
{
	// Bounded: a hostile feed must not be able to inject enormous component
	// strings into the display (or overflow int).
	private static readonly Regex Shape = new(
		@"^(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})$",
		RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

	public static bool TryParse(string? text, out ReleaseVersion version)
	{
		// Null input and any text failing the shape both leave version as default (0.0.0) and
		// return false.
		version = default; var m = text is null ? null : Shape.Match(text);
		if (m is null || !m.Success) return false;
		// Each component is at most four digits with no leading zeros, so int.Parse cannot
		// overflow and 9999 is the largest accepted value.
		version = new(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
		return true;
	}
	public int CompareTo(ReleaseVersion other) => Major != other.Major ? Major.CompareTo(other.Major)
		: Minor != other.Minor ? Minor.CompareTo(other.Minor) : Patch.CompareTo(other.Patch);
	public static bool operator >(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) > 0;
	public static bool operator <(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) < 0;
	public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>
/// Which public keys (lower-case SHA-256 of the SPKI) may sign an installable
/// launcher. Empty until release keys are provisioned.
/// </summary>
public static class TrustedSigners
{
	/// <summary>
	/// With this list empty, the production policy trusts no signer key.
	/// </summary>
	public static readonly IReadOnlyList<string> ProductionPublicKeySha256 = Array.Empty<string>();
}
