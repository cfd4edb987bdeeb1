using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace VelocityPDF;

/// <summary>
/// Converts Office and web files to PDF, using the Office applications already installed on the
/// machine and WebView2 for the web. It reads attributes off the COM object instead of typing it,
/// so one build runs against Word, Excel or PowerPoint, whichever is there.
/// </summary>
internal static class Converter
{
    /// <summary>The Office applications, told from the web pages WebView2 renders.</summary>
    private static readonly string[] Word   = { ".doc", ".docx", ".docm", ".rtf", ".odt", ".wpd" };
    private static readonly string[] Excel  = { ".xls", ".xlsx", ".xlsm", ".csv", ".ods" };
    private static readonly string[] Slides = { ".ppt", ".pptx", ".pptm", ".odp" };
    private static readonly string[] Web    = { ".html", ".htm", ".mht", ".mhtml", ".txt", ".md", ".svg", ".xml", ".json", ".log" };

    public static bool CanConvert(string path)
    {
        var e = Path.GetExtension(path).ToLowerInvariant();
        return Word.Contains(e) || Excel.Contains(e) || Slides.Contains(e) || Web.Contains(e);
    }

    /// <summary>
    /// Where each converted file goes, created as it is needed and named for what it was, so the
    /// result of converting the same file again is not the one from before.
    /// </summary>
    private static string OutPath(string sourceName)
    {
        // Each call gets a new folder, so converting the same file again, or two files with one
        // name, never overwrite each other.
        var dir = Path.Combine(Path.GetTempPath(), "VelocityPDF", "convert", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(sourceName) + ".pdf");
    }

    /// <summary>
    /// Turns one file into a PDF and reports where it put it, chosen by its extension, and the
    /// WebView2 environment is only asked for when it is a page to render. COM is never touched on
    /// the caller: it runs on its own apartment thread and hands the path back.
    /// </summary>
    public static Task<string> FileToPdf(string input, CoreWebView2Environment env, IntPtr hwnd)
    {
        var ext = Path.GetExtension(input).ToLowerInvariant();
        // Web pages stay on the caller's thread, which WebView2 requires, and choose their own
        // output path.
        if (Web.Contains(ext)) return WebToPdf(env, hwnd, input, Path.GetFileName(input));

        var output = OutPath(Path.GetFileName(input));
        return RunSta(() =>
        {
            try
            {
                if (Word.Contains(ext)) WordToPdf(input, output);
                else if (Excel.Contains(ext)) ExcelToPdf(input, output);
                else SlidesToPdf(input, output);
            }
            catch (COMException) when (LibreOffice() is not null) { LibreOfficeToPdf(input, output); }                // the application can't open it
            catch (ArgumentNullException) when (LibreOffice() is not null) { LibreOfficeToPdf(input, output); }       // not installed at all
            // LibreOffice's exit code is not read; only the presence of the file counts as
            // success.
            if (!File.Exists(output)) throw new InvalidOperationException("The file could not be converted.");
            return output;
        });
    }

    /// <summary>
    /// Starts one of the Office applications and gives back every process it started, so closing
    /// can only ever close these and never one the user has running their own documents in.
    /// </summary>
    private static dynamic Start(string progId, string process, out bool startedByUs, out List<int> started)
    {
        var type = Type.GetTypeFromProgID(progId);
        // This exception is the "not installed" signal that the second catch in FileToPdf turns
        // into the LibreOffice fallback.
        if (type is null) throw new ArgumentNullException(progId, "Not installed");

        // PIDs are compared before and after creation because COM may attach to an Office instance
        // already running. Then no new PID appears, startedByUs stays false, and that instance is
        // neither hidden, quit nor killed.
        var before = Process.GetProcessesByName(process).Select(p => p.Id).ToHashSet();
        dynamic app = Activator.CreateInstance(type)!;
        started = Process.GetProcessesByName(process).Where(p => !before.Contains(p.Id)).Select(p => p.Id).ToList();
        startedByUs = started.Count > 0;
        return app;
    }

    /// <summary>
    /// Closes the Office processes this conversion started and gave up on. Another conversion's
    /// processes are left to it, as they may still be working.
    /// </summary>
    private static void EnsureClosed(string process, List<int> started)
    {
        foreach (var id in started)
        {
            try
            {
                var p = Process.GetProcessById(id);
                if (!p.ProcessName.Equals(process, StringComparison.OrdinalIgnoreCase)) continue;   // the PID was reused
                // After Quit, a process gets 10 seconds to exit on its own before it is killed.
                if (!p.WaitForExit(10000)) p.Kill();
            }
            catch (ArgumentException) { }   // already gone
        }
    }

    private static void WordToPdf(string input, string output)
    {
        dynamic app = Start("Word.Application", "WINWORD", out var startedByUs, out var started);
        dynamic? doc = null;
        dynamic? was = null;
        try
        {
            // Only a fresh instance is hidden; one the user has open keeps its window.
            if (startedByUs) app.Visible = false;
            // The user's setting is kept so it can be restored in finally.
            was = app.DisplayAlerts;
            app.DisplayAlerts = 0;
            doc = app.Documents.Open(input, false, true, false);
            doc.ExportAsFixedFormat(output, 17);
        }
        finally
        {
            // The document is closed without saving before anything else, so an instance the user
            // owns is not left holding it.
            try { doc?.Close(0); } catch { }
            if (!startedByUs && was is not null) try { app.DisplayAlerts = was; } catch { }
            if (startedByUs) try { app.Quit(0); } catch { }
            // References are released before EnsureClosed so the wait is not spent on a process
            // our own COM references keep alive.
            Release(doc); Release(app);
            if (startedByUs) EnsureClosed("WINWORD", started);
        }
    }

    private static void ExcelToPdf(string input, string output)
    {
        dynamic app = Start("Excel.Application", "EXCEL", out var startedByUs, out var started);
        dynamic? book = null;
        dynamic? was = null;
        try
        {
            if (startedByUs) app.Visible = false;
            was = app.DisplayAlerts;
            app.DisplayAlerts = false;
            book = app.Workbooks.Open(input, 0, true);
            book.ExportAsFixedFormat(0, output);   // 0 = PDF
        }
        finally
        {
            try { book?.Close(false); } catch { }
            if (!startedByUs && was is not null) try { app.DisplayAlerts = was; } catch { }
            if (startedByUs) try { app.Quit(); } catch { }
            Release(book); Release(app);
            if (startedByUs) EnsureClosed("EXCEL", started);
        }
    }

    private static void SlidesToPdf(string input, string output)
    {
        dynamic app = Start("PowerPoint.Application", "POWERPNT", out var startedByUs, out var started);
        dynamic? pres = null;
        try
        {
            // Opened read-only and without a window.
            pres = app.Presentations.Open(input, -1, 0, 0);
            pres.SaveAs(output, 32);   // 32 = ppSaveAsPDF
        }
        finally
        {
            try { pres?.Close(); } catch { }
            if (startedByUs) try { app.Quit(); } catch { }
            Release(pres); Release(app);
            if (startedByUs) EnsureClosed("POWERPNT", started);
        }
    }

    private static void Release(object? o)
    {
        if (o is not null && Marshal.IsComObject(o)) { try { Marshal.FinalReleaseComObject(o); } catch { } }
    }

    /// <summary>
    /// LibreOffice, if it is on the machine at all, for when Word, Excel or PowerPoint is not there
    /// or is not the file it was handed.
    /// </summary>
    private static string? LibreOffice()
    {
        foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            var exe = Path.Combine(dir, "LibreOffice", "program", "soffice.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    private static void LibreOfficeToPdf(string input, string output)
    {
        var outDir = Path.GetDirectoryName(output)!;
        var psi = new ProcessStartInfo(LibreOffice()!) { CreateNoWindow = true, UseShellExecute = false };
        // LibreOffice writes the input's base name plus ".pdf" into outDir, the same name OutPath
        // chose.
        foreach (var arg in new[] { "--headless", "--norestore", "--convert-to", "pdf", "--outdir", outDir, input }) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        // The limit is three minutes. Kill(true) also ends child processes of soffice.
        if (!p.WaitForExit(180_000)) { try { p.Kill(true); } catch { } throw new TimeoutException("LibreOffice took too long."); }
    }

    // ---------------------------------------------------------------- web ---------------------

    public static async Task<string> WebToPdf(CoreWebView2Environment env, IntPtr hwnd, string urlOrPath, string name)
    {
        var ctl = await env.CreateCoreWebView2ControllerAsync(hwnd);
        try
        {
            ctl.IsVisible = false;
            ctl.Bounds = new System.Drawing.Rectangle(0, 0, 1100, 1500);  // wide enough that the page lays out as it does on screen
            var loaded = new TaskCompletionSource<bool>();
            ctl.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            var url = File.Exists(urlOrPath) ? new Uri(urlOrPath).AbsoluteUri : urlOrPath;
            ctl.CoreWebView2.Navigate(url);
            // This fails both when nothing arrives within 60 seconds and when navigation completes
            // unsuccessfully. Result cannot block here because the task has already finished.
            if (await Task.WhenAny(loaded.Task, Task.Delay(60_000)) != loaded.Task || !loaded.Task.Result)
                throw new InvalidOperationException("The page did not load.");

            // Scrolling the whole way down first is what makes pages that load content as you
            // scroll show it in the PDF by the time it is made.
            await ctl.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight); setTimeout(() => window.scrollTo(0, 0), 300);");
            // This covers the 300 ms scroll-back timer plus time for content loaded while
            // scrolling.
            await Task.Delay(1200);

            var settings = env.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;        // dark pages print dark, as they should
            settings.ShouldPrintHeaderAndFooter = false;   // a browser's date-and-URL strip is exactly what a "web page to PDF" must not have in it
            settings.PageWidth = 8.27;                     // A4, in inches
            settings.PageHeight = 11.69;
            // At 0.4 inches each side, an A4 page leaves 7.47 by 10.89 inches to print into.
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.4;
            // A URL's host gets ".pdf" added because OutPath strips one extension: "example.com"
            // becomes "example.com.pdf", then "example.com" again, and ends as "example.com.pdf"
            // rather than "example.pdf".
            var output = OutPath(File.Exists(urlOrPath) ? name : new Uri(urlOrPath).Host + ".pdf");
            if (!await ctl.CoreWebView2.PrintToPdfAsync(output, settings))
                throw new InvalidOperationException("Could not make the PDF.");
            return output;
        }
        finally { ctl.Close(); }
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a thread that is STA for the whole of it, which is what COM
    /// needs from the thread it is started on.
    /// </summary>
    private static Task<string> RunSta(Func<string> work)
    {
        var tcs = new TaskCompletionSource<string>();
        // Exceptions from work end up in the task instead of escaping the thread. IsBackground
        // keeps a hung Office call from holding the app open.
        var t = new Thread(() => { try { tcs.SetResult(work()); } catch (Exception ex) { tcs.SetException(ex); } })
        { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }
}
