namespace NFSU2Launcher.AppLogic;

/// <summary>
/// One fullscreen resolution, in the exact form the game stores it.
///
/// <c>g_RacingResolution</c> is a 32-bit value: the top bit marks the two dimensions as
/// independent, therefore two 16-bit halves. The flag is mandatory —
/// <see cref="TryFromRegistryValue"/> refuses a value without it.
///
/// Dimensions run up to 32767 × 65535. A larger value cannot be faithfully encoded, so it is
/// reported invalid rather than truncated.
/// </summary>
public readonly record struct Resolution(int Width, int Height)
{
    public const uint EncodingFlag = 0x8000_0000u;
    public const int MaxWidth = 32767;
    public const int MaxHeight = 65535;

    public bool IsValid => Width is > 0 and <= MaxWidth && Height is > 0 and <= MaxHeight;

    /// <summary>
    /// The registry value to write. Throws rather than produce a number the game misreads —
    /// callers validate first.
    /// </summary>
    public uint ToRegistryValue()
    {
        if (!IsValid)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), $"{Width}x{Height} cannot be encoded.");
        }

        // For example, 1920 × 1080 encodes as 0x8000_0000 | 0x0780_0000 | 0x0438 = 0x8780_0438.
        return EncodingFlag | ((uint)Width << 16) | (uint)Height;
    }

    /// <summary>
    /// Decode a raw value. A value without the flag is refused, as is one whose halves do not
    /// form a valid resolution.
    /// </summary>
    public static bool TryFromRegistryValue(uint raw, out Resolution resolution)
    {
        if ((raw & EncodingFlag) == 0)
        {
            resolution = default;
            return false;
        }

        resolution = new Resolution(
            (int)((raw >> 16) & (uint)MaxWidth),
            (int)(raw & (uint)MaxHeight));

        // A half of zero fails here. For example, 0x8000_0000 alone decodes to 0 × 0 and is
        // refused.
        return resolution.IsValid;
    }

    public override string ToString() => $"{Width} × {Height}";
}
