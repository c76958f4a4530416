// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core): the browser engine cannot run
// on this machine, so this holds only the members PluginView calls, with no page engine behind them.
// Navigation raises the events the real control raises; since no page runs, nothing would ever post
// a message or request a resource, so the caller plays the page: DeliverWebMessage and
// DeliverWebResourceRequest raise those events, and PostedMessages keeps what the host posted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {
    public string AdditionalBrowserArguments { get; set; }
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
  }

  public class CoreWebView2Environment {
    CoreWebView2Environment() { }
    // Like the real one, the user-data folder is created (by default beside the program, "<exe>.WebView2").
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
      Directory.CreateDirectory(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
      return Task.FromResult(new CoreWebView2Environment());
    }
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
      return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
    }
  }

  public class CoreWebView2Settings {
    // Defaults as in the real control.
    public bool IsNonClientRegionSupportEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
  }

  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2WebErrorStatus { Unknown = 0, OperationCanceled = 14 }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
  public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
  public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
  public class CoreWebView2WebResourceResponse { public Stream Content { get; internal set; } public int StatusCode { get; internal set; } public string ReasonPhrase { get; internal set; } }
  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
  }
  public class CoreWebView2File { public string Path { get; internal set; } }
  public class CoreWebView2ObjectCollectionView : System.Collections.ObjectModel.ReadOnlyCollection<object> {
    internal CoreWebView2ObjectCollectionView(IList<object> items) : base(items) { }
  }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
    public CoreWebView2ObjectCollectionView AdditionalObjects { get; internal set; }
  }

  public class CoreWebView2 {
    readonly System.Windows.Forms.Control host;
    readonly List<string> filters = new List<string>();
    internal CoreWebView2(System.Windows.Forms.Control host) { this.host = host; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    // URI of the document last loaded.
    public string Source { get; private set; } = "about:blank";
    // Every message the host posted, in order (the page that would read them does not run).
    public List<string> PostedMessages { get; } = new List<string>();
    // No page runs, so nothing opens a window, asks a permission or starts a download.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public void NavigateToString(string htmlContent) {
      // The real control refuses content over 2 MB.
      if (htmlContent.Length > 2 * 1024 * 1024) throw new ArgumentException("Value does not fall within the expected range.");
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(htmlContent)) };
      NavigationStarting?.Invoke(this, starting);
      // A cancelled navigation completes unsuccessfully with OperationCanceled, as the real one reports.
      if (!starting.Cancel) Source = starting.Uri;
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !starting.Cancel, WebErrorStatus = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown });
    }
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { filters.Add(uri); }
    public void PostWebMessageAsJson(string webMessageAsJson) { PostedMessages.Add(webMessageAsJson); }
    // No script engine runs here, so a script cannot be evaluated; the task fails saying so.
    public Task<string> ExecuteScriptAsync(string javaScript) {
      return Task.FromException<string>(new NotSupportedException("WebView2 stand-in: no page engine runs scripts"));
    }
    // Captures what the control shows: with no page engine, only its background.
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
      using (var bitmap = new System.Drawing.Bitmap(Math.Max(1, host.Width), Math.Max(1, host.Height))) {
        host.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
        bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
      }
      return Task.CompletedTask;
    }

    // Plays the page: raises WebMessageReceived as window.chrome.webview.postMessage (with the given
    // files as CoreWebView2File objects, as postMessageWithAdditionalObjects) would from that source.
    public void DeliverWebMessage(string webMessageAsJson, string source, params string[] files) {
      var objects = files.Select(path => (object)new CoreWebView2File { Path = path }).ToList();
      WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = webMessageAsJson, AdditionalObjects = new CoreWebView2ObjectCollectionView(objects) });
    }
    // Plays a request of the page: raises WebResourceRequested when a kept filter matches the URI
    // (wildcards * and ?) and returns the response the handler set (null: the request goes ahead).
    public CoreWebView2WebResourceResponse DeliverWebResourceRequest(string uri) {
      if (!filters.Any(filter => System.Text.RegularExpressions.Regex.IsMatch(uri, "^" + System.Text.RegularExpressions.Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.Singleline))) return null;
      var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
      WebResourceRequested?.Invoke(this, requested);
      return requested.Response;
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;
  // Stand-in for the WebView2 WinForms control: a plain Control that carries the CoreWebView2 above.
  public class WebView2 : System.Windows.Forms.Control {
    public System.Drawing.Color DefaultBackgroundColor { get; set; } = System.Drawing.Color.White;
    public CoreWebView2 CoreWebView2 { get; private set; }
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
    }
  }
}
