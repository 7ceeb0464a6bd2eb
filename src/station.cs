using System;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvvaTix
{
    // The print station: one reusable window that hosts the portal page in a WebView2 control.
    // Requests the page sends are routed to the host app, and the answers are posted back.
    internal class Station
    {
        private Form form;
        private WebView2 view;

        private class Ask
        {
            public string id;
            public string method;
            public string path;
            public string body;
        }

        public bool Started => view != null;

        public async void Open(string url, string profile, bool show)
        {
            // The window and browser are built once; later calls only navigate and optionally
            // show.
            if (form == null)
            {
                form = new Form
                {
                    Text = "OBLAREN Utility · print station",
                    Width = 620,
                    Height = 640,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    Icon = App.AppIcon(),
                };
                form.FormClosing += Closing;

                view = new WebView2 { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                // Forces the window handle to exist even when the form is never shown, because
                // BeginInvoke from the worker thread needs a handle.
                _ = form.Handle;

                Directory.CreateDirectory(profile);
                var env = await CoreWebView2Environment.CreateAsync(null, profile);
                await view.EnsureCoreWebView2Async(env);
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // The portal can ask the host app to do work (print a pending job, poll a status).
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.evvaTixBridge = 1;");
                view.CoreWebView2.WebMessageReceived += Received;
            }

            view.CoreWebView2.Navigate(url);

            if (show) { form.Show(); form.Activate(); }
        }

        // A request from the portal. Messages from other origins, malformed ones and those
        // without an id are ignored; every other request is answered on a background thread.
        private void Received(object o, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var from = e.Source ?? "";
            // Requires the allowed origin followed by a slash, so a host that only begins with an
            // allowed origin's text does not match.
            if (Array.Exists(App.Origins, x => from.StartsWith(x + "/")) == false)
                return;

            Ask ask;
            try
            {
                ask = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }
                    .Deserialize<Ask>(e.TryGetWebMessageAsString());
            }
            catch { return; }
            if (ask == null || ask.id == null) return;

            ThreadStart run = () =>
            {
                string raw;
                int status = App.Route(ask.method ?? "GET", ask.path ?? "/", ask.body ?? "", out raw);
                // The raw body is spliced in unquoted, so Route must return JSON text; a null body
                // becomes JSON null. The id is JSON-encoded so the page can match the reply to its
                // request.
                string reply = "{\"id\":" + App.Json(ask.id) + ",\"status\":" + status
                             + ",\"body\":" + (raw ?? "null") + "}";
                try
                {
                    // CoreWebView2 may only be used on the UI thread. The outer catch covers a
                    // form already disposed when the work finishes.
                    form.BeginInvoke((Action)(() =>
                    {
                        try { view.CoreWebView2.PostWebMessageAsJson(reply); }
                        catch { }
                    }));
                }
                catch { }
            };

            var t = new Thread(run);
            t.IsBackground = true;
            // Route runs on an STA thread so it can use apartment-threaded COM objects.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // Closing by the user hides rather than destroys, so the next print is instant.
        private void Closing(object o, FormClosingEventArgs e)
        {
            // Other close reasons, such as application exit or Windows shutdown, are let through
            // so the window really closes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                form.Hide();
            }
        }
    }
}
