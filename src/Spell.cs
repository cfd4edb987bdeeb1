/*
 * Spell-checks a batch of texts through the Windows Spell Checking COM API and reads the
 * clipboard, each returning a JSON message for the editor. Check creates the COM factory and picks
 * the first supported language from a fallback list. It then runs every text through one checker,
 * turning each reported error into a start, a length and up to five suggestions. Strings drains
 * the COM string enumerators for both the suggestions and the installed-language list. Clipboard
 * tries supported files, then an image, then text, and stops at the first that yields data.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;

namespace VelocityPDF;

/// <summary>
/// Spelling through Windows' own Spell Checking API, plus a clipboard reader for images and
/// files copied in Explorer.
/// </summary>
internal static partial class Spell
{
    /// <summary>
    /// Members of these COM interfaces map to native vtable slots in declaration order, so they
    /// must not be reordered; only the leading slots that the calls here use are declared.
    /// </summary>
    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        System.Runtime.InteropServices.ComTypes.IEnumString SupportedLanguages { get; }
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        System.Runtime.InteropServices.ComTypes.IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing, so the loop can stop on any
        /// nonzero value that ends the enumeration.
        /// </summary>
        [PreserveSig] int Next(out ISpellingError error);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        int CorrectiveAction { get; }
        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    /// <summary>The COM class Windows creates for ISpellCheckerFactory.</summary>
    [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
    private class SpellCheckerFactory { }

    public static JsonObject Check(string id, string lang, JsonArray texts)
    {
        var result = new JsonObject { ["type"] = "spell", ["id"] = id };
        try
        {
            var factory = (ISpellCheckerFactory)new SpellCheckerFactory();
            // The fallback order for "de-AT" is "de-AT", then "de", then "en-US", then "en-GB";
            // empty tags are skipped, and IsSupported must return nonzero.
            var usedLanguage = new[] { lang, lang.Split('-')[0], "en-US", "en-GB" }
                .FirstOrDefault(t => !string.IsNullOrEmpty(t) && factory.IsSupported(t) != 0);
            if (usedLanguage is null)
                throw new InvalidOperationException("No spelling dictionary is installed in Windows.");
            var checker = factory.CreateSpellChecker(usedLanguage);
            var results = new JsonArray();
            foreach (JsonNode? node in texts)
            {
                string text = (string?)node ?? "";
                var issues = new JsonArray();
                var errors = checker.Check(text);
                // Each text gets at most 500 issues, and the loop also ends as soon as Next
                // returns anything but zero.
                while (issues.Count < 500 && errors.Next(out var error) == 0)
                {
                    int start = (int)error.StartIndex, length = (int)error.Length;
                    // Errors whose range runs past the end of the text are skipped, so Substring
                    // cannot throw.
                    if (start + length > text.Length) continue;
                    string word = text.Substring(start, length);
                    var suggestions = new JsonArray();
                    // Action 2 with a replacement gives that single suggestion, action 1 asks the
                    // checker for up to five, and action 3 drops the error entirely; any other
                    // action keeps the error with no suggestions.
                    if (error.CorrectiveAction == 2 && !string.IsNullOrEmpty(error.Replacement))
                        suggestions.Add(error.Replacement);
                    else if (error.CorrectiveAction == 1)
                        foreach (string s in Strings(checker.Suggest(word), 5)) suggestions.Add(s);
                    else if (error.CorrectiveAction == 3)
                        continue;
                    issues.Add(new JsonObject
                    {
                        ["start"] = start,
                        ["length"] = length,
                        ["suggestions"] = suggestions,
                    });
                }
                results.Add(issues);
            }
            result["lang"] = usedLanguage;
            result["results"] = results;
            var languages = new JsonArray();
            // The language list is optional: any failure while reading it leaves the array empty,
            // and the check results are still returned.
            try { foreach (string l in Strings(factory.SupportedLanguages, 200)) languages.Add(l); }
            catch { }
            result["languages"] = languages;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing dictionary, keeps type and id and adds this
            // message; lang and results are set only after every text is checked, so an error
            // reply never carries partial results.
            result["error"] = "Spell check is not available: " + ex.Message;
        }
        return result;
    }

    private static IEnumerable<string> Strings(
        System.Runtime.InteropServices.ComTypes.IEnumString e, int max)
    {
        var buf = new string[1];
        // Fetches one string per call and stops after max items or when Next returns nonzero.
        for (int n = 0; n < max && e.Next(1, buf, IntPtr.Zero) == 0; n++) yield return buf[0];
    }

    /// <summary>
    /// Reads whatever is on the system clipboard and hands it to the editor: supported files
    /// (copied in Explorer) when there are any, otherwise an image, otherwise plain text.
    /// </summary>
    public static JsonObject Clipboard()
    {
        var result = new JsonObject { ["type"] = "clipboard" };
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var paths = new JsonArray();
                var data = System.Windows.Clipboard.GetFileDropList();
                // The extension match is case-insensitive through ToLowerInvariant, and missing
                // files and other types are skipped; if none remain, the method falls through to
                // the image check.
                foreach (string? file in data)
                    if (file != null && File.Exists(file) && new[]
                            {
                                ".pdf", ".png", ".jpg", ".jpeg", ".docx", ".doc", ".xlsx", ".xls",
                                ".pptx", ".ppt", ".txt", ".rtf", ".html", ".htm", ".csv",
                            }
                            .Contains(Path.GetExtension(file).ToLowerInvariant())) paths.Add(file);
                if (paths.Count > 0) { result["paths"] = paths; return result; }
            }
            if (System.Windows.Clipboard.ContainsImage())
            {
                var image = System.Windows.Clipboard.GetImage();
                if (image != null)
                {
                    // Converting to Bgr24 drops any alpha channel before PNG encoding, so the
                    // image arrives opaque.
                    var flat = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(flat));
                    using var stream = new MemoryStream();
                    encoder.Save(stream);
                    result["image"] = Convert.ToBase64String(stream.ToArray());
                    result["mime"] = "image/png";
                    return result;
                }
            }
            if (System.Windows.Clipboard.ContainsText())
                result["text"] = System.Windows.Clipboard.GetText();
        }
        catch { }
        // Clipboard errors are swallowed, so the reply may carry only its type.
        return result;
    }
}
