/*
 * Tests PluginView against the WebView2 control it hosts: the HTML it builds, the one document it
 * allows to load, the outside requests it blocks, and the page messages and file drops it passes
 * on. WithView runs Initialize on an STA thread, finds the single WebView2 child and hands its
 * CoreWebView2 to the test, which drives navigation, requests and messages through it. An optional
 * hook runs before Initialize, so a test can check what a view does with calls made too early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MilaLor;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ZalbeTra.Tests {
  public class PluginViewTests {
    /// <summary>
    /// Reads an embedded resource of the view's assembly as UTF-8, to compare with what the built
    /// document inlines.
    /// </summary>
    static string Resource(string name) {
      using (var reader = new StreamReader(typeof(PluginView).Assembly.GetManifestResourceStream(name), Encoding.UTF8)) return reader.ReadToEnd();
    }

    // Runs a test on an initialized view (before: what happens ahead of Initialize); the stand-in's
    // CoreWebView2 plays the page.
    static Task WithView(Action<PluginView, CoreWebView2> test, Action<PluginView> before = null) {
      // Each run gets its own cache folder, removed in the finally even when the test throws.
      string cache = Path.Combine(Path.GetTempPath(), "pluginview-" + Guid.NewGuid().ToString("N"));
      MainWindowTests.Sta(() => {
        try {
          using (var view = new PluginView()) {
            before?.Invoke(view);
            // The stand-in finishes Initialize at once.
            view.Initialize(cache).GetAwaiter().GetResult();
            var browser = view.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();
            test(view, browser.CoreWebView2);
          }
        } finally {
          if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
      });
      // All the work has already run inside Sta, so an already completed task is returned.
      return Task.CompletedTask;
    }

    [Fact]
    public void DocumentFillsEveryMarkerWithAFreshNonce() {
      // Building twice gives two documents, used for the nonce check.
      string first = PluginView.Document(), second = PluginView.Document();
      foreach (string marker in new[] { "__PLUGIN_CSS__", "__DESKTOP_CSS__", "__ICON__", "__DESKTOP_JS__", "__NONCE__" })
        Assert.DoesNotContain(marker, first);
      Assert.Contains(Resource("Plugin.css"), first);
      Assert.Contains(Resource("Interface.css"), first);
      Assert.Contains(Resource("Interface.js"), first);
      // The icon is inlined as a base64 SVG data URI built from the UTF-8 bytes of Icon.svg.
      Assert.Contains("data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(Resource("Icon.svg"))), first);
      // The policy, the style and the script all carry the same nonce, and the next document another.
      var nonces = Regex.Matches(first, "nonce[-=]\"?([0-9a-f]{32})").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
      Assert.True(nonces.Count >= 3);
      // At least three uses and a single distinct value: the policy, the style and the script
      // share one nonce.
      Assert.Single(nonces.Distinct());
      Assert.Contains("'nonce-" + nonces[0] + "'", first);
      Assert.DoesNotContain(nonces[0], second);
      // The document is kept under 1 MiB, 1,048,576 bytes.
      Assert.True(Encoding.UTF8.GetByteCount(first) < 1024 * 1024);
    }

    [Fact]
    public Task InitializeLoadsOnlyTheDocumentAndBlocksOutsideRequests() {
      return WithView((view, page) => {
        Assert.StartsWith("data:text/html;charset=utf-8;base64,", page.Source);
        // The page source is a base64 data URI; the document is the text after its first comma.
        string loaded = Encoding.UTF8.GetString(Convert.FromBase64String(page.Source.Substring(page.Source.IndexOf(',') + 1)));
        Assert.Contains(Resource("Interface.js"), loaded);
        Assert.DoesNotContain("__NONCE__", loaded);
        // The first navigation, to the document itself, is logged as allowed.
        Assert.Contains("navigation True", view.Diagnostics);
        // Any other page is cancelled and the document stays.
        string source = page.Source;
        page.NavigateToString("<p>other</p>");
        // NavigateToString counts as a navigation, so it is cancelled and logged, and Source stays
        // the same.
        Assert.Contains("navigation False OperationCanceled", view.Diagnostics);
        Assert.Equal(source, page.Source);
        // Outside requests get an empty 403; inline data and the blank page go ahead.
        var blocked = page.DeliverWebResourceRequest("https://example.com/track.js");
        Assert.Equal(403, blocked.StatusCode);
        Assert.Equal(0, blocked.Content.Length);
        // A null result means no response is put in place, so the request goes ahead.
        Assert.Null(page.DeliverWebResourceRequest("data:image/png;base64,AAAA"));
        Assert.Null(page.DeliverWebResourceRequest("about:blank"));
        Assert.Contains("request https://example.com/track.js", view.Diagnostics);
      });
    }

    [Fact]
    public Task MessagesComeOnlyFromThePageAndDropsNeedOneFile() {
      var messages = new List<string>();
      var dropped = new List<string>();
      return WithView((view, page) => {
        view.Message += messages.Add;
        view.FileDropped += dropped.Add;
        // A message from a foreign origin raises no Message event.
        page.DeliverWebMessage("{\"command\":\"new\"}", "https://example.com/");
        Assert.Empty(messages);
        page.DeliverWebMessage("{\"command\":\"ready\"}", page.Source);
        // Both the document's own source and about:blank are accepted origins.
        page.DeliverWebMessage("{\"command\":\"new\"}", "about:blank");
        Assert.Equal(new[] { "{\"command\":\"ready\"}", "{\"command\":\"new\"}" }, messages);
        messages.Clear();
        // A drop message carrying exactly one file raises FileDropped with its path.
        page.DeliverWebMessage("\"veldenor-drop-torrent\"", page.Source, "/tmp/one.torrent");
        Assert.Equal(new[] { "/tmp/one.torrent" }, dropped);
        page.DeliverWebMessage("\"veldenor-drop-torrent\"", page.Source);
        page.DeliverWebMessage("\"veldenor-drop-torrent\"", page.Source, "/tmp/a.torrent", "/tmp/b.torrent");
        // Zero or two files each turn into a dropRejected message, not a drop.
        Assert.Equal(new[] { "{\"command\":\"dropRejected\"}", "{\"command\":\"dropRejected\"}" }, messages);
        Assert.Single(dropped);
        // What was sent before Initialize was dropped, not queued; from now on it is posted.
        view.Send("{\"type\":\"notice\",\"text\":\"x\"}");
        Assert.Equal(new[] { "{\"type\":\"notice\",\"text\":\"x\"}" }, page.PostedMessages);
      }, view => view.Send("{\"type\":\"notice\",\"text\":\"early\"}"));
    }
  }
}
