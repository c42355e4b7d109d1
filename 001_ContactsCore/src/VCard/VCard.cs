/*
 * Reads and writes vCard text as VCardDocument objects, each an ordered list of properties.
 * VCardParser first joins folded physical lines into logical lines and reads each into a property,
 * with its group, name, parameters and raw value. It then undoes 2.x encodings and gathers the
 * properties found between BEGIN:VCARD and END:VCARD into a card, upgrading VERSION 2.1 to 3.0.
 * VText holds the backslash escaping and separator splitting shared by parser and callers.
 * VCardWriter turns a document back into text: VERSION first, each line folded at 75 UTF-8 octets
 * and ended with CRLF.
 */
using System.Text;

namespace Contacts.Core.VCard;

public sealed class VCardDocument
{
    public List<VProperty> Properties { get; } = new();

    /// <summary>
    /// A missing VERSION, or one that is blank after trimming, reads as "3.0".
    /// </summary>
    public string Version => this["VERSION"]?.Text.Trim() is { Length: > 0 } v ? v : "3.0";

    public VProperty? this[string name]
        => Properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<VProperty> All(string name)
        => Properties.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public string? Text(string name) => this[name]?.Text;

    /// <summary>
    /// Removes every property of this name, case-insensitively, and puts the new one where the
    /// first of them stood, so the order of the card is kept. A null or empty text only removes.
    /// With no earlier property the index is -1, and Insert appends.
    /// </summary>
    public void SetText(string name, string? text)
    {
        var at = Properties.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Properties.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(text)) return;
        var prop = VProperty.FromText(name, text, null, null);
        Insert(at, prop);
    }

    public void Insert(int index, VProperty prop)
    {
        // Any index outside 0..Count, the -1 from FindIndex among them, appends instead of
        // throwing.
        if (index < 0 || index > Properties.Count) Properties.Add(prop);
        else Properties.Insert(index, prop);
    }

    public void Remove(string name) => Properties.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null group matches nothing, so ungrouped properties are never returned here.
    /// </summary>
    public IEnumerable<VProperty> InGroup(string? group)
        => group is null ? Array.Empty<VProperty>() : Properties.Where(p => string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the lowest itemN not yet used as a group, compared case-insensitively: with item1
    /// and ITEM2 taken, the result is item3.
    /// </summary>
    public string NewGroup()
    {
        var used = Properties.Select(p => p.Group).Where(g => g is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; ; i++) if (!used.Contains($"item{i}")) return $"item{i}";
    }

    public VCardDocument Clone()
    {
        var d = new VCardDocument();
        d.Properties.AddRange(Properties.Select(p => p.Clone()));
        return d;
    }

    public string Serialize() => VCardWriter.Write(this);
}

public static class VText
{
    /// <summary>
    /// CRLF and lone CR become LF before escaping, so each line break is written as the two
    /// characters backslash and n. For example a;b then CRLF then c becomes a\;b\nc.
    /// </summary>
    public static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length + 8);
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var c in normalized)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case ';': sb.Append("\\;"); break;
                case ',': sb.Append("\\,"); break;
                case '\n': sb.Append("\\n"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    public static string Unescape(string raw)
    {
        // Text with no backslash is returned as is.
        if (raw.IndexOf('\\') < 0) return raw;
        var sb = new StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '\\' && i + 1 < raw.Length)
            {
                char n = raw[++i];
                // Both \n and \N become a newline. Any other escaped character is kept without its
                // backslash, and a backslash at the very end is kept as written.
                sb.Append(n is 'n' or 'N' ? '\n' : n);
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A backslash skips the character after it, so escaped separators don't split, and the pieces
    /// keep their escapes: a\;b;c gives a\;b and c. A string with no separator still gives one
    /// piece, and an empty string gives one empty piece.
    /// </summary>
    public static List<string> Split(string raw, char separator)
    {
        var parts = new List<string>();
        int start = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == '\\') { i++; continue; }
            if (raw[i] == separator)
            {
                parts.Add(raw.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(raw.Substring(start));
        return parts;
    }

    public static List<string> SplitStructured(string raw) => Split(raw, ';');

    /// <summary>
    /// Each item is unescaped and trimmed, and empty items are dropped: home, ,work gives home and
    /// work.
    /// </summary>
    public static List<string> SplitList(string raw) => Split(raw, ',')
        .Select(Unescape).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
}

public sealed class VCardFormatException : Exception
{
    public VCardFormatException(string message) : base(message) { }
}

public static class VCardParser
{
    /// <summary>The first card in the text, or an exception if there is none.</summary>
    public static VCardDocument ParseOne(string text)
        => Parse(text).FirstOrDefault() ?? throw new VCardFormatException("This isn't a vCard (there's no BEGIN:VCARD).");

    public static List<VCardDocument> Parse(string text)
    {
        // A leading byte-order mark would otherwise become part of the first property name.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        var cards = new List<VCardDocument>();
        VCardDocument? current = null;
        // Counts how deeply BEGIN:VCARD is nested. Only the outermost BEGIN opens a document and
        // only depth-1 lines are kept, so the properties of a nested card are left out.
        int depth = 0;

        foreach (var line in LogicalLines(text))
        {
            if (line.Length == 0) continue;
            VProperty prop;
            // A line that can't be read as a property is skipped instead of failing the whole
            // file.
            try { prop = ParseLine(line); }
            catch (VCardFormatException) when (current is not null) { continue; }
            catch (VCardFormatException) { continue; }

            if (prop.Name == "BEGIN" && prop.Text.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                if (depth++ == 0) current = new VCardDocument();
            }
            else if (prop.Name == "END" && prop.Text.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                if (depth > 0 && --depth == 0 && current is not null)
                {
                    Normalize(current);
                    cards.Add(current);
                    current = null;
                }
            }
            else if (depth == 1)
            {
                current?.Properties.Add(prop);
            }
        }

        // A card whose END line is missing (a cut-off file) is kept as far as it goes.
        if (current is not null)
        {
            Normalize(current);
            cards.Add(current);
        }

        // Text with no card and no BEGIN:VCARD at all is rejected, but blank or empty text gives
        // an empty list.
        if (cards.Count == 0 && !text.Contains("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) && text.Trim().Length > 0)
            throw new VCardFormatException("This isn't a vCard (there's no BEGIN:VCARD).");
        return cards;
    }

    private static void Normalize(VCardDocument card)
    {
        // The upgraded VERSION is moved to the front, where the writer would also put it.
        if (card.Version == "2.1")
        {
            card.SetText("VERSION", "3.0");
            var v = card["VERSION"];
            card.Properties.Remove(v!);
            card.Properties.Insert(0, v!);
        }
    }

    private static IEnumerable<string> LogicalLines(string text)
    {
        var raw = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sb = new StringBuilder();
        bool legacyQuotedPrintable = false;
        foreach (var line in raw)
        {
            // A physical line that starts with a space or tab continues the current logical line,
            // and that first whitespace character is dropped.
            if (sb.Length > 0 && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                sb.Append(line, 1, line.Length - 1);
            }
            else if (sb.Length > 0 && legacyQuotedPrintable && sb[sb.Length - 1] == '=')
            {
                sb.Length--;
                sb.Append(line);
            }
            else
            {
                if (sb.Length > 0) yield return sb.ToString();
                sb.Clear();
                sb.Append(line);
                legacyQuotedPrintable = line.Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
            }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    internal static VProperty ParseLine(string line)
    {
        int colon = -1;
        bool inQuotes = false;
        // The name ends at the first colon outside double quotes, so a quoted parameter value may
        // hold colons. A line with no such colon, or one starting with a colon, throws.
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') inQuotes = !inQuotes;
            else if (line[i] == ':' && !inQuotes) { colon = i; break; }
        }
        if (colon <= 0) throw new VCardFormatException("Not a vCard line: " + line.Substring(0, Math.Min(40, line.Length)));

        var head = line.Substring(0, colon);
        var value = line.Substring(colon + 1);

        var segments = SplitOutsideQuotes(head, ';');
        var raw = segments[0].Trim();
        string? group = null;
        // The group is everything before the last dot of the name: item1.TEL gives group item1 and
        // name TEL.
        int dot = raw.LastIndexOf('.');
        if (dot > 0) { group = raw.Substring(0, dot); raw = raw.Substring(dot + 1); }
        if (raw.Length == 0) throw new VCardFormatException("A vCard line has no name.");

        var parameters = new List<VParam>();
        foreach (var seg in segments.Skip(1))
        {
            int eq = seg.IndexOf('=');
            if (eq < 0)
            {
                // 2.1 style: a bare TYPE or ENCODING parameter.
                var bare = seg.Trim();
                if (bare.Length > 0)
                {
                    var canon = bare.ToUpperInvariant();
                    // In TEL;HOME;VOICE:..., the bare HOME and VOICE become values of one TYPE
                    // parameter. Encoding words go under ENCODING instead.
                    if (canon is "QUOTED-PRINTABLE" or "BASE64" or "B" or "8BIT" or "7BIT")
                        Add(parameters, "ENCODING", bare);
                    else
                        Add(parameters, "TYPE", bare);
                }
                continue;
            }
            var name = seg.Substring(0, eq).Trim();
            // Values are split at commas outside quotes, trimmed, stripped of surrounding quotes
            // and caret-decoded.
            var values = SplitOutsideQuotes(seg.Substring(eq + 1), ',').Select(v => Caret(v.Trim().Trim('"'))).ToList();
            if (name.Length == 0) continue;
            foreach (var v in values) Add(parameters, name, v);
        }

        var prop = new VProperty(raw, value, group, parameters);
        // The head is kept as written, and Line reuses it when writing.
        prop.KeepRawHead(head);
        DecodeLegacy(prop);
        return prop;
    }

    private static void Add(List<VParam> list, string name, string value)
    {
        // A repeated parameter name adds to the first entry, so TYPE=home;TYPE=work gives one TYPE
        // with two values.
        var existing = list.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is null) list.Add(new VParam(name, new List<string> { value }));
        else existing.Values.Add(value);
    }

    /// <summary>Undoes the 2.x ENCODING parameters: quoted-printable, base64 and 8bit/7bit.</summary>
    private static void DecodeLegacy(VProperty prop)
    {
        var encoding = prop.Param("ENCODING");
        if (encoding is null) return;
        if (encoding.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
        {
            var charset = prop.Param("CHARSET");
            Encoding enc;
            // With no CHARSET the bytes are read as UTF-8, and so they are when the name is
            // unknown to Encoding.GetEncoding.
            try { enc = charset is null ? Encoding.UTF8 : Encoding.GetEncoding(charset); }
            catch (ArgumentException) { enc = Encoding.UTF8; }
            // Each structured component is decoded on its own and then escaped again, so a decoded
            // ';', ',' or line break can't split the value differently.
            var decoded = VText.SplitStructured(prop.RawValue).Select(c => VText.Escape(DecodeQuotedPrintable(c, enc)));
            prop.RawValue = string.Join(";", decoded);
            prop.Params.RemoveAll(p => p.Name is "ENCODING" or "CHARSET");
        }
        else if (encoding.Equals("BASE64", StringComparison.OrdinalIgnoreCase))
        {
            prop.SetParam("ENCODING", new[] { "b" });
            // The ENCODING value becomes b, and whitespace left over from folding is removed from
            // the base64 text.
            prop.RawValue = new string(prop.RawValue.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
        else if (encoding is "8BIT" or "7BIT" or "8bit" or "7bit")
        {
            prop.Params.RemoveAll(p => p.Name is "ENCODING" or "CHARSET");
        }
    }

    internal static string DecodeQuotedPrintable(string text, Encoding charset)
    {
        var bytes = new List<byte>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // =C3=A9 gives bytes C3 A9, which read as UTF-8 give é. An '=' without two hex digits
            // after it is kept as a literal character.
            if (c == '=' && i + 2 < text.Length && byte.TryParse(text.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
            {
                bytes.Add(b);
                i += 2;
            }
            else bytes.AddRange(charset.GetBytes(text[i].ToString()));
        }
        return charset.GetString(bytes.ToArray());
    }

    private static List<string> SplitOutsideQuotes(string text, char separator)
    {
        var parts = new List<string>();
        int start = 0;
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            // Quote characters switch quoting on and off but stay in the pieces. ParseLine trims
            // them from parameter values.
            if (text[i] == '"') { inQuotes = !inQuotes; continue; }
            if (text[i] == separator && !inQuotes)
            {
                parts.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(text.Substring(start));
        return parts;
    }

    /// <summary>Parameter caret escaping: ^n = newline, ^' = double quote, ^^ = caret.</summary>
    private static string Caret(string value)
    {
        if (value.IndexOf('^') < 0) return value;
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // A caret before any other character, or at the end, is kept as written: a^'b^' gives
            // a"b".
            if (value[i] == '^' && i + 1 < value.Length)
            {
                char n = value[i + 1];
                if (n == 'n') { sb.Append('\n'); i++; continue; }
                if (n == '\'') { sb.Append('"'); i++; continue; }
                if (n == '^') { sb.Append('^'); i++; continue; }
            }
            sb.Append(value[i]);
        }
        return sb.ToString();
    }
}

public static class VCardWriter
{
    public static string Write(VCardDocument card)
    {
        var sb = new StringBuilder();
        Fold(sb, "BEGIN:VCARD");
        var props = card.Properties.ToList();
        // VERSION belongs first.
        var version = props.FirstOrDefault(p => p.Name == "VERSION") ?? new VProperty("VERSION", "3.0", null, null);
        props.Remove(version);
        Fold(sb, Line(version));
        foreach (var p in props) Fold(sb, Line(p));
        Fold(sb, "END:VCARD");
        return sb.ToString();
    }

    public static string WriteAll(IEnumerable<VCardDocument> cards) => string.Concat(cards.Select(Write));

    public static string Line(VProperty p)
    {
        // A property read from text is written with its head as it was read, so parameter spelling
        // and order survive a round trip.
        if (p.RawHead is not null) return p.RawHead + ":" + p.RawValue;

        var sb = new StringBuilder();
        if (p.Group is not null) sb.Append(p.Group).Append('.');
        sb.Append(p.WrittenName);
        foreach (var param in p.Params)
        {
            // A parameter with no values is left out entirely.
            if (param.Values.Count == 0) continue;
            sb.Append(';').Append(param.WrittenName).Append('=');
            sb.Append(string.Join(",", param.Values.Select(QuoteParam)));
        }
        sb.Append(':').Append(p.RawValue);
        return sb.ToString();
    }

    private static string QuoteParam(string value)
    {
        // Line breaks become spaces and double quotes become apostrophes, since a quoted value
        // can't hold either. A value holding ':', ';' or ',' is then quoted: home, work becomes
        // "home, work".
        var v = value.Replace("\n", " ").Replace("\"", "'");
        if (v.IndexOfAny(new[] { ':', ';', ',' }) < 0) return v;
        return "\"" + v + "\"";
    }

    /// <summary>RFC 6350 §3.2: folding counts octets, and must not split a UTF-8 sequence.</summary>
    private static void Fold(StringBuilder sb, string line)
    {
        int column = 0;
        int limit = 75;
        // Whole runes are added, so a surrogate pair or multi-byte sequence is never split. The
        // leading space of a continuation line counts as one octet. A 100-character ASCII line
        // gives 75 characters, then a space and the remaining 25.
        foreach (var rune in line.EnumerateRunes())
        {
            int len = rune.Utf8SequenceLength;
            if (column + len > limit)
            {
                sb.Append("\r\n ");
                column = 1;
                limit = 75;
            }
            sb.Append(rune.ToString());
            column += len;
        }
        sb.Append("\r\n");
    }
}
