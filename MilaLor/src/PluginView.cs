/*
 * Hosts a WebView2 browser that fills a WinForms user control and loads an HTML interface built
 * entirely from embedded resources. Initialize must be awaited first: Send silently does nothing
 * before then, while Evaluate and CapturePreview would fail on the missing core. Popups,
 * permissions, downloads, outside navigation and any request other than data or about:blank are
 * blocked, so the page runs only what Document inlines. Page messages are forwarded through
 * Message, except a drop marker, which reports one dropped file through FileDropped.
 */
using Microsoft.Web.WebView2.Core;
namespace MilaLor
{
    public class PluginView : System.Windows.Forms.UserControl
    {
        public event System.Action<string>? Message;
        public event System.Action<string>? FileDropped;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 browser =
            new Microsoft.Web.WebView2.WinForms.WebView2();
        /// <summary>
        /// Navigation starts and messages overwrite this trace, while completions and requests
        /// append to it; request entries stop at 2000 characters, but the other appends keep
        /// growing it.
        /// </summary>
        public string Diagnostics = "initializing";
        public PluginView()
        {
            // WinForms only allows a Transparent BackColor once this style is enabled, so the
            // style must be set before the next line.
            SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;
            browser.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            browser.Dock = System.Windows.Forms.DockStyle.Fill;
            Controls.Add(browser);
        }
        /// <summary>
        /// Reads an embedded resource by its manifest name as UTF-8 text; a missing name yields
        /// null, which the StreamReader constructor rejects with an exception.
        /// </summary>
        private static string Read(string name)
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(name)!;
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        public static string Document()
        {
            // A new nonce is made on each call, so two calls never return identical documents.
            var nonce = System.Guid.NewGuid().ToString("N");
            return Read("Interface.html")
                .Replace("__PLUGIN_CSS__", Read("Plugin.css"))
                .Replace("__DESKTOP_CSS__", Read("Interface.css"))
                .Replace("__ICON__", "data:image/svg+xml;base64," +
                    System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Read("Icon.svg"))))
                .Replace("__DESKTOP_JS__", Read("Interface.js"))
                .Replace("__NONCE__", nonce);
        }
        public async System.Threading.Tasks.Task Initialize(string cache)
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                null, cache, new CoreWebView2EnvironmentOptions(
                    "--disable-background-networking --disable-component-update " +
                    "--disable-features=msSmartScreenProtection"));
            await browser.EnsureCoreWebView2Async(environment);
            var view = browser.CoreWebView2;
            // The document is built once and reused for both the allowed-URI string and
            // NavigateToString, because a second Document call would carry a different nonce.
            var document = Document();
            var documentUri = "data:text/html;charset=utf-8;base64," +
                System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(document));
            view.Settings.IsNonClientRegionSupportEnabled = true;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.AreDevToolsEnabled = false;
            view.Settings.AreDefaultContextMenusEnabled = false;
            view.Settings.IsStatusBarEnabled = false;
            view.Settings.IsZoomControlEnabled = false;
            view.Settings.IsPasswordAutosaveEnabled = false;
            view.Settings.IsGeneralAutofillEnabled = false;
            // Marking the request handled without supplying a window means no popup is ever
            // opened.
            view.NewWindowRequested += (_, e) => e.Handled = true;
            view.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;
            view.DownloadStarting += (_, e) => e.Cancel = true;
            view.NavigationStarting += (_, e) =>
            {
                // The URI is cut to 60 characters because a data URI carries the entire document.
                Diagnostics = "navigating " + e.Uri.Substring(0, System.Math.Min(60, e.Uri.Length));
                // Only about:blank and the document's own data URI may load; every other
                // navigation is cancelled.
                if (e.Uri != "about:blank" && e.Uri != documentUri)
                    e.Cancel = true;
            };
            view.NavigationCompleted += (_, e) =>
            {
                Diagnostics += " | navigation " + e.IsSuccess + " " + e.WebErrorStatus;
            };
            // The "*" filter with All makes every resource request pass through the handler below.
            view.AddWebResourceRequestedFilter("*",
                CoreWebView2WebResourceContext.All);
            view.WebResourceRequested += (_, e) =>
            {
                if (Diagnostics.Length < 2000)
                    Diagnostics += " | request " + e.Request.Uri;
                // Any request that is neither a data URI nor about:blank gets an empty 403
                // response and never reaches the network.
                if (!e.Request.Uri.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)
                    && e.Request.Uri != "about:blank")
                    e.Response = environment.CreateWebResourceResponse(
                        new System.IO.MemoryStream(), 403, "Local interface only", "");
            };
            view.WebMessageReceived += (_, e) =>
            {
                Diagnostics = "message received";
                // Messages from any other source are ignored.
                if (e.Source != "about:blank" && e.Source != documentUri)
                    return;
                // WebMessageAsJson holds a posted string JSON-quoted, hence the escaped quotes in
                // the comparison.
                if (e.WebMessageAsJson == "\"veldenor-drop-torrent\"")
                {
                    try
                    {
                        var files = e.AdditionalObjects;
                        // Exactly one attached CoreWebView2File is accepted; zero items, several
                        // items or a non-file object throw, and the catch raises dropRejected
                        // through Message.
                        if (files.Count != 1 || !(files[0] is CoreWebView2File file))
                            throw new System.InvalidOperationException();
                        FileDropped?.Invoke(file.Path);
                    }
                    catch
                    {
                        Message?.Invoke("{\"command\":\"dropRejected\"}");
                    }
                    return;
                }
                Message?.Invoke(e.WebMessageAsJson);
            };
            view.NavigateToString(document);
        }
        public void Send(string message)
        {
            // Before Initialize has created the core, outgoing messages are dropped.
            if (browser.CoreWebView2 != null)
                browser.CoreWebView2.PostWebMessageAsJson(message);
        }
        public System.Threading.Tasks.Task<string> Evaluate(string script)
        {
            return browser.CoreWebView2.ExecuteScriptAsync(script);
        }
        public async System.Threading.Tasks.Task CapturePreview(string path)
        {
            // File.Create overwrites an existing file, and the stream is closed once the PNG
            // capture finishes.
            using var file = System.IO.File.Create(path);
            await browser.CoreWebView2.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Png, file);
        }
        protected override void Dispose(bool disposing)
        {
            // The browser is disposed only on the managed path.
            if (disposing) browser.Dispose();
            base.Dispose(disposing);
        }
    }
}
