/*
 * Checks PdfXref against PDFs built by Pdfs: classic tables with exact or shifted offsets, a
 * compressed cross-reference stream with an object stream, damaged files that point back at
 * themselves, and an incremental update. View 0 is the newest revision and view 1 the one before
 * it.
 */
using System.Text;
using static VelocityPDF.Tests.Pdfs;

namespace VelocityPDF.Tests;

public class PdfXrefTests
{
    /// <summary>
    /// The text and the bytes come from one string with Latin-1, one character a byte, so offsets
    /// in both agree.
    /// </summary>
    static PdfXref Read(string text) => new(text, Encoding.Latin1.GetBytes(text));

    static Dictionary<string, object> Dict(PdfXref x, int n, int view = 0) =>
        Assert.IsType<Dictionary<string, object>>(x.Get(n, view));

    [Fact]
    public void AClassicTableEvenWhenSlightlyOff()
    {
        // With shift 7 every offset in the table is seven bytes off, and the test expects the
        // objects still to be found.
        foreach (int shift in new[] { 0, 7 })
        {
            var x = Read(Revision(Head, Pages, "<< /Size 4 /Root 1 0 R >>", shift));
            Assert.Null(x.Error);
            Assert.Equal(new PdfXref.Ref(1, 0), x.Trailer("Root"));
            Assert.Equal(new PdfXref.Name("Catalog"), Dict(x, 1)["Type"]);
            // Numbers come back as decimals.
            Assert.Equal(new List<object?> { 0m, 0m, 612m, 792m }, Dict(x, 3)["MediaBox"]);
        }
    }

    [Fact]
    public void ACrossReferenceStreamWithAnObjectStream()
    {
        byte[] pdf = WithObjectStream();
        string text = Encoding.Latin1.GetString(pdf);
        var x = new PdfXref(text, pdf);
        Assert.Null(x.Error);
        Assert.True(x.Chain[0].IsStream);
        Assert.Equal(new PdfXref.Ref(2, 0), Dict(x, 1)["Pages"]);
        Assert.Equal(1m, Dict(x, 2)["Count"]);
        // For an object packed in an object stream, PlaceOf gives the offset of the stream that
        // holds it, object 5.
        Assert.Equal(text.IndexOf("5 0 obj"), x.PlaceOf(2));
        Assert.Equal(new PdfXref.Name("Page"), Dict(x, 3)["Type"]);
        // Object 4 is a free row in the table, so Get gives null.
        Assert.Null(x.Get(4));
        // Decoding object 5 gives its inflated data, which begins with the header of object
        // numbers and offsets.
        Assert.StartsWith("1 0 2 ", Encoding.Latin1.GetString(x.Decode(x.Get(5) as PdfXref.Stream)!));
    }

    [Fact]
    public void ADamagedFileThatLeadsBackToItselfReadsAsNothing()
    {
        // Object 1 is packed in stream 2 and object 2 in stream 1; object 3 is the table itself.
        string rows = "\0\0\0" + "\u0002\u0002\0" + "\u0002\u0001\0" + "\u0001\u0009\0";
        // Head is nine characters, so startxref 9 points at object 3; with /W [1 1 1] each row is
        // three bytes.
        var x = Read(Head + $"3 0 obj\n<< /Type /XRef /Size 4 /W [1 1 1] /Length 12 >>\nstream\n{rows}\n" +
            "endstream\nendobj\nstartxref\n9\n%%EOF\n");
        Assert.Null(x.Error);
        // The loop between the two packed objects must give null and -1 rather than recurse
        // without end.
        Assert.Equal((null, null, -1L), (x.Get(1), x.Get(2), x.PlaceOf(1)));

        // Two streams whose lengths are each other: each runs to its endstream.
        x = Read(Revision(Head, [(1, "<< /Length 2 0 R >>\nstream\nabc\nendstream"),
            (2, "<< /Length 1 0 R >>\nstream\nxyz\nendstream")], "<< /Size 3 >>"));
        // Neither length can be read, so the stream data is taken up to endstream.
        Assert.Equal("abc", Encoding.Latin1.GetString(x.Decode(x.Get(1) as PdfXref.Stream)!));
    }

    [Fact]
    public void AnIncrementalUpdateKeepsTheEarlierRevisionInView()
    {
        string first = Revision(Head, Pages, "<< /Size 4 /Root 1 0 R >>");
        // The offset of the first revision's xref keyword, which the update's /Prev points back
        // to.
        int prev = first.LastIndexOf("\nxref\n") + 1;
        string both = Revision(first, [(3, "<< /Type /Page /Parent 2 0 R /Rotate 90 >>")],
            $"<< /Size 4 /Prev {prev} >>");
        var x = Read(both);
        Assert.Equal(2, x.Chain.Count);
        Assert.Equal(90m, Dict(x, 3)["Rotate"]);
        Assert.False(Dict(x, 3, 1).ContainsKey("Rotate"));
        Assert.Equal(new PdfXref.Name("Catalog"), Dict(x, 1)["Type"]);
        Assert.Equal(new PdfXref.Ref(1, 0), x.Trailer("Root"));
        // ViewAt maps a byte offset to a revision: the end of the first revision is in view 1, the
        // end of the whole file in view 0.
        Assert.Equal((1, 0), (x.ViewAt(first.Length), x.ViewAt(both.Length)));
    }
}
