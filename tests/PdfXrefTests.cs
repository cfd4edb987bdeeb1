using System.IO.Compression;
using System.Text;

namespace VelocityPDF.Tests;

public class PdfXrefTests
{
    const string Head = "%PDF-1.7\n";
    static readonly (int, string)[] Pages =
    [
        (1, "<< /Type /Catalog /Pages 2 0 R >>"),
        (2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
        (3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"),
    ];

    /// <summary>Appends objects and a classic table; shift moves every place the table gives.</summary>
    static string Revision(string pdf, (int N, string Body)[] objects, string trailer, int shift = 0)
    {
        var sb = new StringBuilder(pdf);
        var places = new List<(int N, int At)>();
        foreach (var (n, body) in objects) { places.Add((n, sb.Length)); sb.Append($"{n} 0 obj\n{body}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append("xref\n");
        foreach (var (n, at) in places) sb.Append($"{n} 1\n{at + shift:D10} 00000 n \n");
        return sb.Append($"trailer\n{trailer}\nstartxref\n{xref}\n%%EOF\n").ToString();
    }

    static PdfXref Read(string text) => new(text, Encoding.Latin1.GetBytes(text));

    static Dictionary<string, object> Dict(PdfXref x, int n, int view = 0) =>
        Assert.IsType<Dictionary<string, object>>(x.Get(n, view));

    static byte[] Flate(byte[] data)
    {
        var o = new MemoryStream();
        using (var z = new ZLibStream(o, CompressionLevel.Optimal)) z.Write(data);
        return o.ToArray();
    }

    [Fact]
    public void AClassicTableEvenWhenSlightlyOff()
    {
        foreach (int shift in new[] { 0, 7 })
        {
            var x = Read(Revision(Head, Pages, "<< /Size 4 /Root 1 0 R >>", shift));
            Assert.Null(x.Error);
            Assert.Equal(new PdfXref.Ref(1, 0), x.Trailer("Root"));
            Assert.Equal(new PdfXref.Name("Catalog"), Dict(x, 1)["Type"]);
            Assert.Equal(new List<object?> { 0m, 0m, 612m, 792m }, Dict(x, 3)["MediaBox"]);
        }
    }

    [Fact]
    public void ACrossReferenceStreamWithAnObjectStream()
    {
        string one = "<< /Type /Catalog /Pages 2 0 R >>", two = "<< /Type /Pages /Kids [] /Count 0 >>";
        string header = $"1 0 2 {one.Length + 1} ";
        byte[] packed = Flate(Encoding.Latin1.GetBytes(header + one + " " + two));
        var file = new MemoryStream();
        void Text(string s) => file.Write(Encoding.Latin1.GetBytes(s));
        Text(Head);
        int objStm = (int)file.Length;
        Text($"5 0 obj\n<< /Type /ObjStm /N 2 /First {header.Length} /Filter /FlateDecode /Length {packed.Length} >>\nstream\n");
        file.Write(packed);
        Text("\nendstream\nendobj\n");
        int xrefAt = (int)file.Length;
        // Rows of W [1 2 1], written with the PNG Up predictor as writers do.
        byte[][] rows =
        [
            [0, 0, 0, 255], [2, 0, 5, 0], [2, 0, 5, 1], [0, 0, 0, 0], [0, 0, 0, 0],
            [1, (byte)(objStm >> 8), (byte)objStm, 0], [1, (byte)(xrefAt >> 8), (byte)xrefAt, 0],
        ];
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
        byte[] pdf = file.ToArray();

        var x = new PdfXref(Encoding.Latin1.GetString(pdf), pdf);
        Assert.Null(x.Error);
        Assert.True(x.Chain[0].IsStream);
        Assert.Equal(new PdfXref.Ref(2, 0), Dict(x, 1)["Pages"]);
        Assert.Equal(0m, Dict(x, 2)["Count"]);
        Assert.Equal(objStm, x.PlaceOf(2));
        Assert.Null(x.Get(3));
        Assert.StartsWith(header, Encoding.Latin1.GetString(x.Decode(x.Get(5) as PdfXref.Stream)!));
    }

    [Fact]
    public void AnIncrementalUpdateKeepsTheEarlierRevisionInView()
    {
        string first = Revision(Head, Pages, "<< /Size 4 /Root 1 0 R >>");
        int prev = first.LastIndexOf("\nxref\n") + 1;
        string both = Revision(first, [(3, "<< /Type /Page /Parent 2 0 R /Rotate 90 >>")],
            $"<< /Size 4 /Prev {prev} >>");
        var x = Read(both);
        Assert.Equal(2, x.Chain.Count);
        Assert.Equal(90m, Dict(x, 3)["Rotate"]);
        Assert.False(Dict(x, 3, 1).ContainsKey("Rotate"));
        Assert.Equal(new PdfXref.Name("Catalog"), Dict(x, 1)["Type"]);
        Assert.Equal(new PdfXref.Ref(1, 0), x.Trailer("Root"));
        Assert.Equal((1, 0), (x.ViewAt(first.Length), x.ViewAt(both.Length)));
    }
}
