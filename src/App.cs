/*
 * Main takes the portal address as its first argument, records that address's origin in Origins,
 * opens a Station on it and keeps the WinForms message loop running. Route answers two requests
 * and returns a status code with a JSON reply. GET /status reports the default printer, and POST
 * /print prints the text field of a JSON body. All printer work is serialized through one lock.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvvaTix
{
    // The host app: opens the print station on the portal page and answers its requests.
    internal static class App
    {
        public static string[] Origins;
        // Mono's printer list is not thread-safe, and each request has its own thread.
        private static readonly object printer = new object();

        private class Job
        {
            public string text;
        }

        [STAThread]
        internal static void Main(string[] args)
        {
            // GetLeftPart drops the path and query, so only scheme, host and port remain.
            Origins = new[] { new Uri(args[0]).GetLeftPart(UriPartial.Authority) };
            new Station().Open(args[0], Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + "/EvvaTix", true);
            // Running without a main form means closing a window does not end the loop.
            Application.Run();
        }

        public static Icon AppIcon() => Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        /// <summary>
        /// Produces a quoted, escaped JSON string literal, so a newline in s becomes \n.
        /// </summary>
        public static string Json(string s) => new JavaScriptSerializer().Serialize(s);

        // Runs on a bare thread, so no exception gets out.
        public static int Route(string method, string path, string body, out string raw)
        {
            var js = new JavaScriptSerializer();
            // Any method and path pair not matched below keeps this 404 reply.
            var (status, r) = (404, (object)new { error = "not found" });
            try
            {
                lock (printer)
                    if (method == "GET" && path == "/status")
                    {
                        var ps = new PrinterSettings();
                        (status, r) = (200, new { printer = ps.PrinterName, ready = ps.IsValid });
                    }
                    else if (method == "POST" && path == "/print")
                    {
                        string text = null;
                        // A body that is missing, malformed or has no text field leaves text null,
                        // so the reply is 400 rather than 500.
                        try { text = js.Deserialize<Job>(body)?.text; }
                        catch { }
                        (status, r) = (400, new { error = "nothing to print" });
                        if (!string.IsNullOrEmpty(text))
                        {
                            // One document on the default printer, within the margins.
                            var doc = new PrintDocument();
                            var f = new Font(FontFamily.GenericMonospace, 12);
                            doc.PrintPage += (o, e) => e.Graphics.DrawString(text, f, Brushes.Black, e.MarginBounds);
                            // Print raises PrintPage before returning, so the font is still alive
                            // while the page is drawn.
                            using (f) doc.Print();
                            (status, r) = (200, new { printed = true });
                        }
                    }
            }
            catch (Exception x) { (status, r) = (500, new { error = x.Message }); }
            // The anonymous object becomes the JSON reply, for example {"error":"not found"}.
            raw = js.Serialize(r);
            return status;
        }
    }
}
