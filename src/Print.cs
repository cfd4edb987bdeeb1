/*
 * Builds JSON replies for a WebView2 host: one lists local and connected print queues with their
 * duplex, color and default paper support, and the other prints the current WebView2 content using
 * options read from an incoming JSON message. Both tag their reply with a "type" field and catch
 * their own exceptions, so the caller gets an object back even when a step fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using System.Printing;

namespace VelocityPDF;

/// <summary>Native silent printing through WebView2. Enumerates printers via PrintServer and
/// prints with full device-level control (copies, duplex, paper size, no dialog).</summary>
internal static class Print
{
    public static JsonObject Printers()
    {
        var arr = new JsonArray();
        string def = "";
        // The default queue lookup has its own guard, so a failure here leaves def at its initial
        // value without stopping the enumeration.
        try { using var dq = LocalPrintServer.GetDefaultPrintQueue(); def = dq.FullName; } catch { }
        try
        {
            using var server = new LocalPrintServer();
            // Local printers and network printer connections.
            using var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            foreach (var q in queues)
            {
                // Each queue is disposed at the end of its own iteration.
                using var _ = q;
                var o = new JsonObject { ["name"] = q.FullName };
                // If the capability query fails for one printer, its entry keeps only the name and
                // is still added, and the loop moves on.
                try
                {
                    var cap = q.GetPrintCapabilities();
                    // A queue counts as duplex if it reports any mode other than one-sided.
                    o["duplex"] = cap.DuplexingCapability.Any(d => d != Duplexing.OneSided);
                    o["color"] = cap.OutputColorCapability.Contains(OutputColor.Color);
                    var media = q.DefaultPrintTicket?.PageMediaSize?.PageMediaSizeName;
                    // Only these six sizes get a name; any other size, or a missing default
                    // ticket, gives null.
                    o["paper"] = media switch
                    {
                        PageMediaSizeName.ISOA4 => "A4",
                        PageMediaSizeName.NorthAmericaLetter => "Letter",
                        PageMediaSizeName.NorthAmericaLegal => "Legal",
                        PageMediaSizeName.ISOA3 => "A3",
                        PageMediaSizeName.ISOA5 => "A5",
                        PageMediaSizeName.NorthAmericaTabloid => "Tabloid",
                        _ => null
                    };
                }
                catch { }
                arr.Add(o);
            }
        }
        catch { }
        // If enumeration fails partway, the printers collected so far are still returned.
        return new JsonObject { ["type"] = "printers", ["printers"] = arr, ["def"] = def };
    }

    public static async Task<JsonObject> Run(CoreWebView2 web, JsonNode m)
    {
        var reply = new JsonObject { ["type"] = "printed" };
        try
        {
            var s = web.Environment.CreatePrintSettings();
            var printer = (string?)m["printer"];
            if (!string.IsNullOrEmpty(printer)) s.PrinterName = printer;
            // Copies default to 1 and are clamped, so 0 becomes 1 and 5000 becomes 999; a
            // non-integer value throws and ends up in the error reply.
            s.Copies = Math.Clamp(m["copies"]?.GetValue<int?>() ?? 1, 1, 999);
            // Only an explicit true selects landscape.
            s.Orientation = m["landscape"]?.GetValue<bool?>() == true
                ? CoreWebView2PrintOrientation.Landscape
                : CoreWebView2PrintOrientation.Portrait;
            // Any value other than "long" or "short", including a missing one, prints one-sided.
            s.Duplex = (string?)m["duplex"] switch
            {
                "long" => CoreWebView2PrintDuplex.TwoSidedLongEdge,
                "short" => CoreWebView2PrintDuplex.TwoSidedShortEdge,
                _ => CoreWebView2PrintDuplex.OneSided
            };
            s.ColorMode = (string?)m["color"] == "gray"
                ? CoreWebView2PrintColorMode.Grayscale : CoreWebView2PrintColorMode.Color;
            // Copies are collated unless the message explicitly sets false.
            s.Collation = m["collate"]?.GetValue<bool?>() == false
                ? CoreWebView2PrintCollation.Uncollated : CoreWebView2PrintCollation.Collated;
            // HTML engine already lays out by the chosen paper size and margins;
            // printer margins stay 0 to avoid double margins.
            s.MarginTop = s.MarginBottom = s.MarginLeft = s.MarginRight = 0;
            s.ShouldPrintBackgrounds = true;
            s.ShouldPrintHeaderAndFooter = false;
            s.ScaleFactor = 1;
            if (m["paperW"] is JsonValue pw && m["paperH"] is JsonValue ph)
            {
                // For example, 11 and 8.5 give width 8.5 and height 11, whichever order they
                // arrive in.
                double a = pw.GetValue<double>(), b = ph.GetValue<double>();
                s.PageWidth = Math.Min(a, b);   // page dimensions are portrait-oriented
                s.PageHeight = Math.Max(a, b);
            }
            var status = await web.PrintAsync(s);
            // Any status other than these two is reported as "error".
            reply["status"] = status switch
            {
                CoreWebView2PrintStatus.Succeeded => "ok",
                CoreWebView2PrintStatus.PrinterUnavailable => "printerUnavailable",
                _ => "error"
            };
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        // On an exception the reply carries the message under "error" and has no status.
        return reply;
    }
}
