using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelocityPDF;

/// <summary>
/// A reader of the cross-reference chain of a PDF file, newest section first, and of the objects
/// it places. A table that is slightly off is tolerated: an object is looked for near the place
/// the table gives, and a stream's end near where its Length says.
/// </summary>
internal sealed class PdfXref
{
    /// <summary>
    /// text must hold one character for each byte of pdf, because positions found in text are also
    /// used as byte offsets into pdf by Decode and Canon.
    /// </summary>
    public PdfXref(string text, byte[] pdf)
    {
        _t = text;
        _b = pdf;
        try
        {
            int s = text.LastIndexOf("startxref", StringComparison.Ordinal);
            if (s < 0) throw new FormatException("it has no startxref");
            // Skips the nine characters of "startxref" to reach the offset of the newest section.
            int p = s + 9;
            long at = (long)Number(text, ref p);
            var seen = new HashSet<long>();
            // Stops when there is no Prev, when an offset comes round again (a loop of Prev
            // entries), or after 100,000 sections.
            for (; at >= 0 && seen.Add(at) && Chain.Count < 100_000; )
            {
                Section sec = ReadSection(at);
                Chain.Add(sec);
                // A file made with object streams carries also a stream describing where those
                // objects are; its entries fill in where the table has none or a free one.
                if (!sec.IsStream && sec.Trailer.TryGetValue("XRefStm", out object? x) && x is decimal stm)
                    foreach (var (n, row) in ReadSection((long)stm).Rows)
                        if (!sec.Rows.TryGetValue(n, out var have) || have.kind == 0) sec.Rows[n] = row;
                // A trailer without Prev gives -1, which ends the loop.
                at = sec.Trailer.TryGetValue("Prev", out object? v) && v is decimal d ? (long)d : -1;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or KeyNotFoundException
            or OverflowException or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            // Sections read before the failure stay in Chain, so objects can still be looked up in
            // them.
            Error = e.Message;
        }
    }

    private Section ReadSection(long at)
    {
        if (at < 0 || at >= _t.Length) throw new FormatException("a cross-reference section lies outside the file");
        int p = (int)at;
        SkipSpace(_t, ref p);
        var sec = new Section { At = at };
        if (string.CompareOrdinal(_t, p, "xref", 0, 4) == 0)
        {
            p += 4;
            while (true)
            {
                SkipSpace(_t, ref p);
                if (string.CompareOrdinal(_t, p, "trailer", 0, 7) == 0)
                {
                    p += 7;
                    sec.Trailer = Parse(_t, ref p) as Dictionary<string, object>
                        ?? throw new FormatException("its trailer is not a dictionary");
                    return sec;
                }
                // Each subsection begins with the first object number and the number of entries;
                // this repeats until "trailer".
                long first = (long)Number(_t, ref p), count = (long)Number(_t, ref p);
                for (long i = 0; i < count; i++)
                {
                    long o = (long)Number(_t, ref p), g = (long)Number(_t, ref p);
                    SkipSpace(_t, ref p);
                    // '?' stands for the end of the file, which is then reported as a damaged
                    // entry.
                    char kind = p < _t.Length ? _t[p++] : '?';
                    if (kind != 'n' && kind != 'f') throw new FormatException("a cross-reference entry is damaged");
                    int n = checked((int)(first + i));
                    // Object 0 is never recorded. Only the first entry for a number within a
                    // section is kept. A free entry is stored as kind 0 with no place.
                    if (n != 0) sec.Rows.TryAdd(n, kind == 'n' ? (1, o, (int)g) : (0, 0, (int)g));
                }
            }
        }
        // Otherwise it is a stream of its own, whose dictionary is where the table is.
        if (ObjectAt(p, -1, 0) is not Stream { Dict: var dict } xref || Get(dict, "Type") is not Name { V: "XRef" })
            throw new FormatException("there is no cross-reference section where the file says");
        // The stream's dictionary serves as the trailer, so Prev and Size are read from it.
        sec.IsStream = true;
        sec.Trailer = dict;
        byte[] data = Decode(xref) ?? throw new FormatException("a cross-reference stream cannot be read");
        int[] w = [.. ((List<object>)dict["W"]).Select(x => (int)(decimal)x)];
        // A field is read into a long, so no width may exceed 8 bytes.
        if (w.Length != 3 || w.Any(x => x < 0 || x > 8)) throw new FormatException("a cross-reference stream has odd field widths");
        var index = Get(dict, "Index") as List<object>;
        // Without Index there is one range covering 0 up to Size. Otherwise Index holds pairs of
        // first number and count.
        List<long> ranges = index == null ? [0, (long)(decimal)dict["Size"]]
            : [.. index.Select(x => (long)(decimal)x)];
        int width = w.Sum();
        int q = 0;
        long Field(int k, long dflt)
        {
            // A zero-width field takes its default. For the type field that is 1, an object in the
            // file.
            if (w[k] == 0) return dflt;
            long value = 0;
            int from = q + (k > 0 ? w[0] : 0) + (k > 1 ? w[1] : 0);
            // Fields are big-endian: with W [1 2 1], the bytes 01 01 F4 00 give kind 1, place 500,
            // generation 0.
            for (int i = 0; i < w[k]; i++) value = (value << 8) | data[from + i];
            return value;
        }
        for (int r = 0; r + 1 < ranges.Count; r += 2)
            for (long n = ranges[r]; n < ranges[r] + ranges[r + 1]; n++)
            {
                // Checked before any field of the row is read.
                if (q + width > data.Length) throw new FormatException("a cross-reference stream is too short");
                int kind = (int)Field(0, 1);
                // A row of an unknown kind is skipped, but its bytes are still stepped over.
                if (n != 0 && kind is 0 or 1 or 2)
                    sec.Rows.TryAdd(checked((int)n), (kind, Field(1, 0), (int)Field(2, 0)));
                q += width;
            }
        return sec;
    }

    /// <summary>
    /// The object as of the given section: the newest revision first, moving on to an earlier one
    /// where the newer sections have no such object. Results are cached; an object that cannot be
    /// read is null.
    /// </summary>
    public object? Get(int n, int view = 0)
    {
        // The key includes the view, because the same number may stand for a different object in
        // an older revision.
        if (_cache.TryGetValue((n, view), out object? c)) return c;
        // Marked as null while it is read, so an object that leads back to itself (a packed entry
        // naming its own object stream, or Lengths that refer to each other) reads as null there.
        _cache[(n, view)] = null;
        object? result = null;
        for (int i = view; i < Chain.Count; i++)
            if (Chain[i].Rows.TryGetValue(n, out (int kind, long a, int b) r))
            {
                try
                {
                    // For kind 2, a is the number of the object stream and b is the index within
                    // it.
                    result = r.kind == 1 ? ObjectAt((int)r.a, n, i)
                        : r.kind == 2 ? Packed((int)r.a, r.b, n, i) : null;
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or KeyNotFoundException
                    or OverflowException or ArgumentException or IndexOutOfRangeException or InvalidDataException)
                { result = null; }
                // The newest section that lists the number decides. A free or unreadable entry
                // there gives null and does not fall back to older sections.
                break;
            }
        // Null results are cached too, so a failing object is not parsed again.
        return _cache[(n, view)] = result;
    }

    /// <summary>
    /// Where in the file an object's body is, as of the given section; for an object inside an
    /// object stream, where that stream is; -1 where it is free or not listed. An object stream is
    /// never packed itself, so packed gives -1 for one that is listed as packed.
    /// </summary>
    public long PlaceOf(int n, int view = 0, bool packed = false)
    {
        for (int i = view; i < Chain.Count; i++)
            if (Chain[i].Rows.TryGetValue(n, out (int kind, long a, int b) r))
                return r.kind == 1 ? r.a : r.kind == 2 && !packed ? PlaceOf((int)r.a, i, true) : -1;
        return -1;
    }

    /// <summary>
    /// Follows one reference only; a reference to a reference comes back as a Ref.
    /// </summary>
    public object? Resolve(object? v, int view = 0) => v is Ref r ? Get(r.N, view) : v;

    public Dictionary<string, object>? Dict(object? v, int view = 0)
    {
        object? o = Resolve(v, view);
        // For a stream, this is its dictionary.
        return o is Dictionary<string, object> d ? d : (o as Stream)?.Dict;
    }

    public static object? Get(Dictionary<string, object>? d, string key)
        => d != null && d.TryGetValue(key, out object? v) ? v : null;

    public object? Trailer(string key, int view = 0)
    {
        for (int i = view; i < Chain.Count; i++)
            if (Chain[i].Trailer.TryGetValue(key, out object? v)) return v;
        return null;
    }

    /// <summary>
    /// The index in the chain of the section that the last startxref before the given end points
    /// to; -1 where there is none.
    /// </summary>
    public int ViewAt(long end)
    {
        // The last startxref that ends within the first end characters is taken.
        int i = (int)Math.Min(end, _t.Length) - 1;
        int at = i < 0 ? -1 : _t.LastIndexOf("startxref", i, StringComparison.Ordinal);
        if (at < 0) return -1;
        int p = at + 9;
        long from;
        try { from = (long)Number(_t, ref p); }
        catch (Exception e) when (e is FormatException or OverflowException) { return -1; }
        // -1 where no section of the chain was read from that offset.
        return Chain.FindIndex(s => s.At == from);
    }

    /// <summary>
    /// The object whose header stands at the given place, or within 512 characters of it where
    /// the table is off; n&lt;0 accepts whatever object sits there.
    /// </summary>
    private object? ObjectAt(int at, int n, int view)
    {
        // Whether an object header begins at i; leaves i at its "obj".
        int i = at;
        // Advances i past the number and generation, so after success i stands at "obj".
        bool Here()
        {
            try
            {
                decimal num = Number(_t, ref i);
                Number(_t, ref i);
                SkipSpace(_t, ref i);
                return string.CompareOrdinal(_t, i, "obj", 0, 3) == 0 && (n < 0 || num == n);
            }
            catch (FormatException) { return false; }
        }
        // With n<0 there is no number to search for, so a mismatch fails at once.
        if (!Here())
        {
            // The table is off: the object's header is looked for near where it said.
            Match? near = n < 0 ? null : new Regex(@"(?<![0-9])" + n + @"\s+\d+\s+obj\b").Match(_t,
                Math.Max(0, at - 512), Math.Min(_t.Length, at + 512) - Math.Max(0, at - 512));
            if (near is not { Success: true })
                throw new FormatException($"object {n} is not where the cross-reference table says");
            i = near.Index;
            // Run again only to move i from the match to its "obj".
            Here();
        }
        i += 3;
        object? v = Parse(_t, ref i);
        // Only a dictionary can be followed by stream data.
        if (v is not Dictionary<string, object> d) return v;
        SkipSpace(_t, ref i);
        if (string.CompareOrdinal(_t, i, "stream", 0, 6) != 0) return d;
        i += 6;
        // The data begins after CR LF, LF, or a lone CR.
        if (i < _t.Length && _t[i] == '\r') i++;
        if (i < _t.Length && _t[i] == '\n') i++;
        // The length as stated, where an "endstream" follows within 64 characters of it; else up
        // to the first "endstream", less the end of line before it ("...Bevy\nendstream\n").
        long len = Get(d, "Length") is decimal ln ? (long)ln
            : Get(d, "Length") is Ref r && r.N != n ? (Get(r.N, view) is decimal v2 ? (long)v2 : -1) : -1;
        if (len < 0 || i + len > _t.Length || _t.IndexOf("endstream", (int)(i + len),
            Math.Min(64, _t.Length - (int)(i + len)), StringComparison.Ordinal) < 0)
        {
            int end = _t.IndexOf("endstream", i, StringComparison.Ordinal);
            if (end < 0) throw new FormatException("a stream has no end");
            len = end - i;
            while (len > 0 && (_t[i + (int)len - 1] == '\n' || _t[i + (int)len - 1] == '\r')) len--;
        }
        // Start and Length are character positions in text, which equal byte positions in pdf.
        return new Stream { Dict = d, Start = i, Length = (int)len };
    }

    private object Packed(int stm, int idx, int n, int view)
    {
        // The object stream is looked up as of the section that listed the packed object.
        if (Get(stm, view) is not Stream s || Get(s.Dict, "Type") is not Name { V: "ObjStm" })
            throw new FormatException("an object stream is missing");
        // The parsed header of an object stream is kept by its start, so each stream is decoded
        // only once.
        if (!_packs.TryGetValue(s.Start, out var p))
        {
            byte[] data = Decode(s) ?? throw new FormatException("an object stream cannot be read");
            string text = Encoding.Latin1.GetString(data);
            // The header holds N pairs of object number and offset; offsets count from First. With
            // First 40 and offset 12, the object starts at 52.
            int n2 = (int)(decimal)s.Dict["N"], first = (int)(decimal)s.Dict["First"];
            int q = 0;
            var index = new List<(int o, int p)>();
            for (int i = 0; i < n2; i++) index.Add(((int)Number(text, ref q), (int)Number(text, ref q)));
            _packs[s.Start] = p = (index, first, text);
        }
        // The index from the table is tried first; where it holds another number, the header is
        // searched by object number.
        int k = idx >= 0 && idx < p.index.Count && p.index[idx].o == n ? idx
            : p.index.FindIndex(h => h.o == n);
        if (k < 0) throw new FormatException($"object {n} is not in its object stream");
        int at = p.first + p.index[k].p;
        return Parse(p.text, ref at);
    }

    private readonly Dictionary<int, (List<(int o, int p)> index, int first, string text)> _packs = [];

    /// <summary>
    /// A stream's bytes with Flate and its PNG predictors undone. Without a filter the bytes are
    /// returned as they stand; any other filter, the TIFF predictor, damaged data or more than
    /// 64 MB of output give null.
    /// </summary>
    public byte[]? Decode(Stream? s)
    {
        if (s == null) return null;
        byte[] data = _b.AsSpan(s.Start, Math.Max(0, Math.Min(s.Length, _b.Length - s.Start))).ToArray();
        object? f = Get(s.Dict, "Filter");
        // A one-element filter array counts as that filter and an empty one as none. A longer
        // array is not handled and gives null.
        if (f is List<object> l1 && l1.Count == 1) f = l1[0];
        if (f is List<object> l0 && l0.Count == 0) f = null;
        if (f == null) return data;
        // "Fl" is the abbreviated form of FlateDecode.
        if (f is not Name { V: "FlateDecode" or "Fl" }) return null;
        byte[] raw;
        try
        {
            using var inf = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            var o = new MemoryStream(); var buf = new byte[65536]; int n;
            // The limit is checked after each chunk of at most 64 KB, so output stops shortly past
            // 64,000,000 bytes.
            while ((n = inf.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); if (o.Length > 64_000_000) return null; }
            raw = o.ToArray();
        }
        catch (InvalidDataException) { return null; }
        object? p = Get(s.Dict, "DecodeParms");
        if (p is List<object> pl && pl.Count == 1) p = pl[0];
        var d = p as Dictionary<string, object>;
        decimal pred = Get(d, "Predictor") is decimal pp ? pp : 1;
        // Predictor 2 is the TIFF one. Below 10 there is no predictor. From 10 up each row carries
        // its own PNG filter-type byte.
        if (pred == 2) return null;
        if (pred < 10) return raw;
        int colors = Get(d, "Colors") is decimal c ? (int)c : 1;
        int bits = Get(d, "BitsPerComponent") is decimal b ? (int)b : 8;
        int cols = Get(d, "Columns") is decimal k ? (int)k : 1;
        // Three colors of 8 bits give bpp 3. One color of 1 bit over 10 columns gives rowLen 2 and
        // bpp 1.
        int bpp = Math.Max(1, colors * bits / 8), rowLen = (colors * bits * cols + 7) / 8;
        // The row above the first counts as all zeros.
        var o2 = new MemoryStream(); var prev = new byte[rowLen];
        // A partial row at the end is dropped.
        for (int at = 0; at + 1 + rowLen <= raw.Length; at += 1 + rowLen)
        {
            int ft = raw[at];
            var row = raw.AsSpan(at + 1, rowLen).ToArray();
            for (int i = 0; i < rowLen; i++)
            {
                int a = i < bpp ? 0 : row[i - bpp], up = prev[i], ul = i < bpp ? 0 : prev[i - bpp];
                // Sums wrap modulo 256. An unknown filter type leaves the row as it stands.
                row[i] = (byte)(row[i] + ft switch
                {
                    0 => 0, 1 => a, 2 => up, 3 => (a + up) / 2,
                    4 => Paeth(a, up, ul), _ => 0
                });
            }
            o2.Write(row);
            // The next row predicts from this decoded row, not the raw one.
            prev = row;
        }
        return o2.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        // Picks the neighbour nearest a+b-c, with ties going to a, then b. With a=10, b=20, c=15:
        // p=15, pa=5, pb=5, pc=0, so c is chosen.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }


    private static bool Space(char c) => c is '\0' or '\t' or '\n' or '\r' or '\f' or ' ';

    private static bool Delim(char c) => c is '<' or '>' or '(' or ')' or '[' or ']' or '{' or '}' or '/' or '%';

    private static void SkipSpace(string s, ref int i)
    {
        while (i < s.Length)
        {
            if (Space(s[i])) i++;
            else if (s[i] == '%') { while (i < s.Length && s[i] is not '\n' and not '\r') i++; }
            else break;
        }
    }

    private static decimal Number(string s, ref int i)
    {
        SkipSpace(s, ref i);
        int a = i;
        while (i < s.Length && (char.IsAsciiDigit(s[i]) || s[i] is '+' or '-' or '.')) i++;
        if (i == a) throw new FormatException("a number was expected");
        // A run the parser cannot read, such as "1-2", gives 0 instead of failing. Only an empty
        // run throws.
        return decimal.TryParse(s.AsSpan(a, i - a), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v) ? v : 0;
    }

    /// <summary>One object as written at i, leaving i after it; the keyword null gives null.</summary>
    public static object? Parse(string s, ref int i)
    {
        SkipSpace(s, ref i);
        if (i >= s.Length) throw new FormatException("the file ends inside an object");
        char c = s[i];
        if (c == '<' && i + 1 < s.Length && s[i + 1] == '<')
        {
            i += 2;
            var d = new Dictionary<string, object>();
            while (true)
            {
                SkipSpace(s, ref i);
                if (i + 1 < s.Length && s[i] == '>' && s[i + 1] == '>') { i += 2; return d; }
                if (Parse(s, ref i) is not Name k) throw new FormatException("a dictionary key is not a name");
                object? v = Parse(s, ref i);
                // A null value removes the key, so it reads the same as an absent key.
                if (v == null) d.Remove(k.V); else d[k.V] = v;
            }
        }
        if (c == '[')
        {
            i++;
            var a = new List<object?>();
            while (true)
            {
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                a.Add(Parse(s, ref i));
            }
        }
        if (c == '(') return Literal(s, ref i);
        if (c == '<')
        {
            // The string ends at the first '>'. Characters that are not hex digits are ignored,
            // and an odd digit count is padded: "<ABC>" gives AB C0.
            int end = s.IndexOf('>', i);
            if (end < 0) throw new FormatException("a string has no end");
            var h = new StringBuilder();
            for (int k = i + 1; k < end; k++) if (Uri.IsHexDigit(s[k])) h.Append(s[k]);
            if (h.Length % 2 == 1) h.Append('0');
            i = end + 1;
            return Convert.FromHexString(h.ToString());
        }
        if (c == '/')
        {
            var n = new StringBuilder();
            i++;
            while (i < s.Length && !Space(s[i]) && !Delim(s[i]))
            {
                // "#" with two hex digits stands for that character: "/A#20B" is "A B".
                if (s[i] == '#' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                { n.Append((char)Convert.ToByte(s.Substring(i + 1, 2), 16)); i += 2; }
                else n.Append(s[i]);
                i++;
            }
            return new Name(n.ToString());
        }
        // A reference is three things in a row --- a number, a generation, and "R" --- or else it is
        // a number on its own.
        if (char.IsAsciiDigit(c) || c is '+' or '-' or '.')
        {
            int from = i;
            decimal num = Number(s, ref i);
            // Only an unsigned integer without a dot can begin a reference. The lookahead uses j,
            // so i stays after the number when no reference follows.
            if (char.IsAsciiDigit(c) && s.IndexOf('.', from, i - from) < 0)
            {
                int j = i;
                SkipSpace(s, ref j);
                int gen = j;
                while (j < s.Length && char.IsAsciiDigit(s[j])) j++;
                if (j > gen)
                {
                    int genEnd = j;
                    SkipSpace(s, ref j);
                    // "R" must stand alone; "1 0 Rx" is read as the number 1.
                    if (j < s.Length && s[j] == 'R' && (j + 1 >= s.Length || Space(s[j + 1]) || Delim(s[j + 1])))
                    {
                        i = j + 1;
                        return new Ref((int)Math.Min(num, int.MaxValue),
                            int.TryParse(s.AsSpan(gen, genEnd - gen), out int g) ? g : 0);
                    }
                }
            }
            return num;
        }
        int b = i;
        while (i < s.Length && !Space(s[i]) && !Delim(s[i])) i++;
        string t = s[b..i];
        return t switch
        {
            "true" => true,
            "false" => false,
            "null" => null,
            _ => throw new FormatException("unexpected “" + (t.Length <= 20 ? t : t[..20]) + "” in an object")
        };
    }

    private static byte[] Literal(string s, ref int i)
    {
        var o = new List<byte>();
        // Balanced parentheses inside a literal are part of the string; d counts the nesting.
        int d = 1;
        i++;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                char e = s[++i];
                if (e is >= '0' and <= '7')
                {
                    int v = 0;
                    // Up to three octal digits: "\101" gives 65. The loop leaves i one past the
                    // digits, and i-- undoes that before the i++ below.
                    for (int k = 0; k < 3 && i < s.Length && s[i] is >= '0' and <= '7'; k++)
                    { v = v * 8 + (s[i] - '0'); i++; }
                    i--;
                    o.Add((byte)v);
                }
                else if (e == '\r') { if (i + 1 < s.Length && s[i + 1] == '\n') i++; }
                else if (e != '\n') o.Add((byte)(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => e }));
            }
            else
            {
                if (c == '(') d++;
                else if (c == ')' && --d == 0) { i++; return o.ToArray(); }
                // Each character becomes one byte, which relies on text holding one character per
                // byte.
                o.Add((byte)c);
            }
            i++;
        }
        throw new FormatException("a string has no end");
    }

    /// <summary>
    /// An object, as text that two files can be compared by: a dictionary sorted by name (which a
    /// file may write in any order it likes), a stream by its dictionary without Length and by the
    /// hash of its bytes. A reference is written as it stands.
    /// </summary>
    public string Canon(object? v) => v switch
    {
        null => "null",
        Dictionary<string, object> d => "<<" + string.Concat(d.OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => $"/{k.Key} {Canon(k.Value)} ")) + ">>",
        List<object> arr => "[" + string.Join(" ", arr.Select(Canon)) + "]",
        Name n => "/" + n.V,
        byte[] hex => "<" + Convert.ToHexString(hex) + ">",
        decimal dec => dec.ToString("0.############################", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        Ref r => $"{r.N} {r.G} R",
        Stream x => Canon(x.Dict.Where(k => k.Key != "Length").ToDictionary(k => k.Key, k => k.Value))
            + "stream" + Convert.ToHexString(SHA256.HashData(_b.AsSpan(x.Start,
                Math.Min(x.Length, _b.Length - x.Start)))),
        _ => v.ToString()!
    };

    /// <summary>
    /// Unlike Canon, the dictionary keeps its own order and names are escaped. A stream cannot be
    /// written here.
    /// </summary>
    public static string Write(object? v) => v switch
    {
        null => "null",
        Dictionary<string, object> d => "<< " + string.Concat(d.Select(k => $"/{NameText(k.Key)} {Write(k.Value)} ")) + ">>",
        List<object> a => "[" + string.Join(" ", a.Select(Write)) + "]",
        Name n => "/" + NameText(n.V),
        byte[] s => "<" + Convert.ToHexString(s) + ">",
        decimal d => d.ToString("0.############################", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        Ref r => $"{r.N} {r.G} R",
        _ => throw new InvalidOperationException("A stream cannot be written inside another object.")
    };

    /// <summary>
    /// Characters outside '!'..'~', '#' itself and delimiters are written as #xx: a space becomes
    /// #20.
    /// </summary>
    private static string NameText(string n) => string.Concat(n.Select(c =>
        c is < '!' or > '~' or '#' || Delim(c) ? $"#{(int)c:X2}" : c.ToString()));

    public sealed record Ref(int N, int G);
    public sealed record Name(string V);
    public sealed class Stream { public Dictionary<string, object> Dict = null!; public int Start, Length; }

    /// <summary>One cross-reference section with its trailer; the newest comes first in the chain.</summary>
    public sealed class Section
    {
        public long At;
        public bool IsStream;
        public Dictionary<string, object> Trailer = null!;
        /// <summary>
        /// kind 0 is free, with b the generation. kind 1 is in the file, with a the place and b the
        /// generation. kind 2 is packed, with a the object stream number and b the index.
        /// </summary>
        public readonly Dictionary<int, (int kind, long a, int b)> Rows = [];
    }

    public readonly List<Section> Chain = [];
    private readonly string _t;
    private readonly byte[] _b;
    /// <summary>
    /// Null when the whole chain was read.
    /// </summary>
    public readonly string? Error;
    private readonly Dictionary<(int, int), object?> _cache = [];
}
