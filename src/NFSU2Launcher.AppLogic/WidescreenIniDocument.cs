using System.Text;

namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The widescreen fix's INI, kept line by line so that writing it back changes nothing but the
/// values that were set: comments, order, spacing, line endings and a UTF-8 BOM all stay.
/// </summary>
public sealed class WidescreenIniDocument
{
    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// One physical line. For a key line, Prefix runs through the '=' and its following spaces,
    /// Value is the trimmed value up to any // comment and Suffix the spaces and comment after it;
    /// other lines keep all their text in Prefix.
    /// </summary>
    private sealed class Line
    {
        public required string Prefix { get; init; }
        public string? Section { get; init; }
        public string? Key { get; init; }
        public string Value { get; set; } = string.Empty;
        public string Suffix { get; init; } = string.Empty;
        public string Ending { get; set; } = string.Empty;
        public bool IsHeader { get; init; }

        public override string ToString() => Prefix + Value + Suffix + Ending;
    }

    private readonly bool _hasBom;
    private readonly List<Line> _lines;
    private readonly string _newLine;

    private WidescreenIniDocument(bool hasBom, List<Line> lines, string newLine)
    {
        _hasBom = hasBom;
        _lines = lines;
        _newLine = newLine;
    }

    /// <summary>
    /// Fails on bytes that are not UTF-8 text, and on a line that is neither blank, a comment,
    /// a [section] nor key = value.
    /// </summary>
    public static bool TryParse(byte[] bytes, out WidescreenIniDocument? document)
    {
        document = null;
        var hasBom = bytes.AsSpan().StartsWith(Bom);
        string text;
        try
        {
            text = StrictUtf8.GetString(bytes, hasBom ? Bom.Length : 0, bytes.Length - (hasBom ? Bom.Length : 0));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        if (text.Contains('\0'))
            return false;

        var lines = new List<Line>();
        string? section = null;
        string? newLine = null;
        var start = 0;
        while (start < text.Length)
        {
            var end = text.IndexOfAny(['\r', '\n'], start);
            var content = end < 0 ? text[start..] : text[start..end];
            var ending = end < 0 ? string.Empty
                : text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? "\r\n"
                : text[end].ToString();
            newLine ??= ending.Length > 0 ? ending : null;
            start = end < 0 ? text.Length : end + ending.Length;

            var line = ParseLine(content, ref section);
            if (line is null)
                return false;
            line.Ending = ending;
            lines.Add(line);
        }

        document = new WidescreenIniDocument(hasBom, lines, newLine ?? "\r\n");
        return true;
    }

    private static Line? ParseLine(string content, ref string? section)
    {
        var trimmed = content.Trim();
        if (trimmed.Length == 0 || trimmed[0] is ';' or '#' || trimmed.StartsWith("//", StringComparison.Ordinal))
            return new Line { Prefix = content, Section = section };

        if (trimmed[0] == '[')
        {
            if (trimmed.Length < 3 || trimmed[^1] != ']')
                return null;
            section = trimmed[1..^1].Trim();
            return new Line { Prefix = content, Section = section, IsHeader = true };
        }

        var equals = content.IndexOf('=');
        if (equals <= 0 || content[..equals].Trim().Length == 0)
            return null;

        var valueStart = equals + 1;
        while (valueStart < content.Length && char.IsWhiteSpace(content[valueStart]))
            valueStart++;
        var valueEnd = content.IndexOf("//", valueStart, StringComparison.Ordinal);
        if (valueEnd < 0)
            valueEnd = content.Length;
        while (valueEnd > valueStart && char.IsWhiteSpace(content[valueEnd - 1]))
            valueEnd--;

        return new Line
        {
            Prefix = content[..valueStart],
            Section = section,
            Key = content[..equals].Trim(),
            Value = content[valueStart..valueEnd],
            Suffix = content[valueEnd..],
        };
    }

    public byte[] ToBytes()
    {
        var text = StrictUtf8.GetBytes(string.Concat(_lines));
        return _hasBom ? [.. Bom, .. text] : text;
    }

    /// <summary>The value of the first <paramref name="key"/> in <paramref name="section"/>, or null.</summary>
    public string? Get(string section, string key) => Find(section, key)?.Value;

    /// <summary>The first section holding <paramref name="key"/>, or null.</summary>
    public string? FindSectionOf(string key) =>
        _lines.FirstOrDefault(l => l.Section is not null && Same(l.Key, key))?.Section;

    /// <summary>
    /// Replaces the value of an existing key in place, else adds the key at the end of its
    /// section, else adds the section at the end of the file.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        if (Find(section, key) is { } existing)
        {
            existing.Value = value;
            return;
        }

        var header = _lines.FindIndex(l => l.IsHeader && Same(l.Section, section));
        var insertAfter = _lines.Count - 1;
        if (header >= 0)
        {
            // After the section's last non-blank line, so blank lines before the next section stay.
            insertAfter = header;
            for (var i = header + 1; i < _lines.Count && !_lines[i].IsHeader; i++)
            {
                if (_lines[i].ToString().Trim().Length > 0)
                    insertAfter = i;
            }
        }

        var added = new List<Line>();
        if (header < 0)
            added.Add(new Line { Prefix = "[" + section + "]", Section = section, IsHeader = true });
        added.Add(new Line { Prefix = key + " = ", Section = section, Key = key, Value = value });

        // A file that ends without a newline keeps ending without one.
        var previous = insertAfter >= 0 ? _lines[insertAfter] : null;
        var endsWithoutNewLine = previous is { Ending.Length: 0 };
        if (endsWithoutNewLine)
            previous!.Ending = _newLine;
        foreach (var line in added)
            line.Ending = _newLine;
        if (endsWithoutNewLine)
            added[^1].Ending = string.Empty;

        _lines.InsertRange(insertAfter + 1, added);
    }

    private Line? Find(string section, string key) =>
        _lines.FirstOrDefault(l => Same(l.Section, section) && Same(l.Key, key));

    private static bool Same(string? a, string? b) =>
        a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
