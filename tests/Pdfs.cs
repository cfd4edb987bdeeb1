/*
 * Builds the small PDFs the tests read, as Latin-1 text or bytes so each character is one byte and
 * string positions are file offsets. Revision is the basis: it appends objects, a classic
 * cross-reference table and a trailer. Update and SignedOnPage2 build on Revision to add a later
 * revision or a detached CMS signature over the file. WithObjectStream writes its bytes directly
 * to build a file whose catalog and page tree are packed in a compressed object stream indexed by
 * a cross-reference stream.
 */
using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VelocityPDF.Tests;

/// <summary>Small PDFs the tests build, with one character a byte.</summary>
static class Pdfs
{
    public const string Head = "%PDF-1.7\n";
    /// <summary>
    /// Catalog, page tree and one letter-sized page; Revision(Head, Pages, ...) puts object 1 at
    /// offset 9, right after Head.
    /// </summary>
    public static readonly (int, string)[] Pages =
    [
        (1, "<< /Type /Catalog /Pages 2 0 R >>"),
        (2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
        (3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"),
    ];

    /// <summary>Appends objects and a classic table; shift moves every place the table gives.</summary>
    public static string Revision(string pdf, (int N, string Body)[] objects, string trailer, int shift = 0)
    {
        // Each object's offset is taken before it is written, so the table points at the "n 0 obj"
        // line.
        var sb = new StringBuilder(pdf);
        var places = new List<(int N, int At)>();
        foreach (var (n, body) in objects) { places.Add((n, sb.Length)); sb.Append($"{n} 0 obj\n{body}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append("xref\n");
        // One subsection per object, each of one entry; an offset of 9 is written as 0000000009,
        // making each entry the twenty bytes a classic table needs.
        foreach (var (n, at) in places) sb.Append($"{n} 1\n{at + shift:D10} 00000 n \n");
        return sb.Append($"trailer\n{trailer}\nstartxref\n{xref}\n%%EOF\n").ToString();
    }

    /// <summary>A later revision of the file with these objects, its trailer pointing back to the newest section.</summary>
    public static byte[] Update(byte[] pdf, (int N, string Body)[] objects, int size)
    {
        string text = Encoding.Latin1.GetString(pdf);
        // Skips the ten characters of "startxref\n" and takes the number on the next line.
        string prev = text[(text.LastIndexOf("startxref") + 10)..].Split('\n')[0];
        return Encoding.Latin1.GetBytes(Revision(text, objects, $"<< /Size {size} /Root 1 0 R /Prev {prev} >>"));
    }

    public static byte[] Classic() => Encoding.Latin1.GetBytes(Revision(Head, Pages, "<< /Size 4 /Root 1 0 R >>"));

    /// <summary>Two pages, signed by another program with its widget on page 2; page 1 has no Annots.</summary>
    public static byte[] SignedOnPage2(X509Certificate2 cert)
    {
        string text = Revision(Head,
        [
            (1, "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R] /SigFlags 3 >> >>"),
            (2, "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>"),
            Pages[2],
            (4, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [5 0 R] >>"),
            (5, "<< /FT /Sig /Type /Annot /Subtype /Widget /T (Elsewhere) /F 132 /Rect [0 0 0 0] /P 4 0 R /V 6 0 R >>"),
            (6, "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " +
                $"/ByteRange [0 1111111111 2222222222 3333333333] /Contents <{new string('0', 8192)}> >>"),
        ], "<< /Size 7 /Root 1 0 R >>");
        // hole is the position of the '<' that opens the Contents string and after is just past
        // its '>', so the brackets and the hex between them are left out of the signed bytes.
        int hole = text.IndexOf("/Contents <") + 10, after = text.IndexOf('>', hole) + 1;
        // The four placeholder numbers and their brackets take 36 characters, and padding the real
        // range to 36 keeps every later offset where it was.
        text = text.Replace("[0 1111111111 2222222222 3333333333]", $"[0 {hole} {after} {text.Length - after}]".PadRight(36));
        // A detached signature over every byte outside the hole.
        var cms = new SignedCms(new ContentInfo(Encoding.Latin1.GetBytes(text[..hole] + text[after..])), detached: true);
        cms.ComputeSignature(new CmsSigner(cert));
        string hex = Convert.ToHexString(cms.Encode());
        // The hex replaces as many leading zeros, so the file keeps its length and the rest stays
        // zero padding.
        return Encoding.Latin1.GetBytes(text[..(hole + 1)] + hex + text[(hole + 1 + hex.Length)..]);
    }

    /// <summary>
    /// ZLibStream writes the zlib header and checksum that FlateDecode reads; disposing it first
    /// flushes the data into o.
    /// </summary>
    static byte[] Flate(byte[] data)
    {
        var o = new MemoryStream();
        using (var z = new ZLibStream(o, CompressionLevel.Optimal)) z.Write(data);
        return o.ToArray();
    }

    /// <summary>
    /// The catalog and the page tree packed in object stream 5, the page on its own, and a
    /// compressed cross-reference stream (object 6) written with the PNG Up predictor, as writers do.
    /// </summary>
    public static byte[] WithObjectStream()
    {
        string one = "<< /Type /Catalog /Pages 2 0 R >>", two = "<< /Type /Pages /Kids [3 0 R] /Count 1 >>";
        // The Catalog is 33 characters, and one separating space puts object 2 at 34, so the
        // header is "1 0 2 34 " and /First is 9.
        string header = $"1 0 2 {one.Length + 1} ";
        byte[] packed = Flate(Encoding.Latin1.GetBytes(header + one + " " + two));
        var file = new MemoryStream();
        void Text(string s) => file.Write(Encoding.Latin1.GetBytes(s));
        Text(Head);
        int page = (int)file.Length;
        Text($"3 0 obj\n{Pages[2].Item2}\nendobj\n");
        int objStm = (int)file.Length;
        Text($"5 0 obj\n<< /Type /ObjStm /N 2 /First {header.Length} /Filter /FlateDecode /Length {packed.Length} >>\nstream\n");
        file.Write(packed);
        Text("\nendstream\nendobj\n");
        int xrefAt = (int)file.Length;
        // With /W [1 2 1] each row is a type byte, a two-byte offset or stream number, and one
        // byte: rows 1 and 2 sit in stream 5 at index 0 and 1, row 4 is free, and row 6 is this
        // stream itself.
        byte[][] rows =
        [
            [0, 0, 0, 255], [2, 0, 5, 0], [2, 0, 5, 1], [1, (byte)(page >> 8), (byte)page, 0], [0, 0, 0, 0],
            [1, (byte)(objStm >> 8), (byte)objStm, 0], [1, (byte)(xrefAt >> 8), (byte)xrefAt, 0],
        ];
        // Each row is stored with filter byte 2 and each byte minus the byte above it, wrapping in
        // a byte; the first row is measured against zeros, and /Columns 4 gives the row width.
        var predicted = new List<byte>();
        byte[] above = new byte[4];
        foreach (var row in rows)
        {
            predicted.Add(2);
            predicted.AddRange(row.Select((b, i) => (byte)(b - above[i])));
            above = row;
        }
        byte[] table = Flate(predicted.ToArray());
        Text($"6 0 obj\n<< /Type /XRef /Size 7 /W [1 2 1] /Root 1 0 R /Filter /FlateDecode " +
             $"/DecodeParms << /Predictor 12 /Columns 4 >> /Length {table.Length} >>\nstream\n");
        file.Write(table);
        Text($"\nendstream\nendobj\nstartxref\n{xrefAt}\n%%EOF\n");
        return file.ToArray();
    }
}
