/*
 * Checks that ReleasingStream keeps the file open only while it is being read, counting opens and
 * closes through its two callbacks and testing whether another exclusive open succeeds. Reading to
 * the end, or reading at the end, lets the file go, and a later read opens it again. If the file's
 * length or write time has changed since, seeking throws IOException and reading gives nothing.
 */
namespace VelocityPDF.Tests;

/// <summary>The cases TestView "stream" runs, on this machine.</summary>
public class ReleasingStreamTests
{
    [Fact]
    public void HoldsTheFileOnlyWhileItIsReadAndRefusesAChangedOne()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "stream.bin");
        // Byte i is i mod 251, so byte 9 reads back as 9.
        File.WriteAllBytes(path, Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray());
        int open = 0, opened = 0;
        // An exclusive open works only when no other handle is open on the file.
        bool Free()
        {
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
            catch (IOException) { return false; }
        }
        var buffer = new byte[4096];
        // open counts handles held now, opened counts every open so far.
        using (var stream = new ReleasingStream(path, () => { open++; opened++; }, () => open--))
        {
            Assert.Equal(5000, stream.Length);
            Assert.False(Free());
            // Seeking reuses the handle that is already open and does not open another.
            stream.Seek(0, SeekOrigin.End);
            Assert.Equal(1, open);

            stream.Seek(0, SeekOrigin.Begin);
            int total = 0, n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) total += n;
            Assert.Equal(5000, total);
            Assert.True(Free());
            Assert.Equal(0, open);

            stream.Seek(0, SeekOrigin.Begin);
            Assert.Equal(10, stream.Read(buffer, 0, 10));
            // Reading again opens the file a second time.
            Assert.Equal((1, 2, (byte)9), (open, opened, buffer[9]));
            stream.Seek(0, SeekOrigin.End);
            Assert.Equal(0, stream.Read(buffer, 0, 1));
            Assert.True(Free());
            Assert.Equal(0, open);

            File.WriteAllBytes(path, new byte[6000]);
            // The file is now 6000 bytes, so the seek refuses it and the file is not held
            // afterwards.
            Assert.Throws<IOException>(() => stream.Seek(0, SeekOrigin.Begin));
            Assert.True(Free());
            Assert.Equal(0, stream.Read(buffer, 0, 10));
        }

        // The same length, written later: only the write time tells.
        File.WriteAllBytes(path, new byte[5000]);
        using (var stream = new ReleasingStream(path, () => open++, () => open--))
        {
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            // Moving the write time five seconds on is the only change here, and it is enough for
            // the seek to throw.
            File.SetLastWriteTimeUtc(path, File.GetLastWriteTimeUtc(path).AddSeconds(5));
            Assert.Throws<IOException>(() => stream.Seek(0, SeekOrigin.Begin));
        }
        // Disposing the streams left no handle open.
        Assert.Equal(0, open);
        Directory.Delete(dir, true);
    }
}
