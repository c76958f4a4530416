// Hosts PluginView in a Form on the WebView2 stand-in (run under Xvfb), plays the page through the
// stand-in and prints what the view raised and what Send posted.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MilaLor.Example {
  static class Program {
    [STAThread]
    static void Main() {
      // A fresh folder per run, so no state carries over from an earlier run; it is deleted with
      // its contents once the form is gone.
      string cache = Path.Combine(Path.GetTempPath(), "milalor-example-" + Guid.NewGuid().ToString("N"));
      var form = new Form { Text = "MilaLor", Width = 800, Height = 600 };
      var view = new PluginView { Dock = DockStyle.Fill };
      form.Controls.Add(view);
      view.Message += message => Console.WriteLine("Message: " + message);
      view.FileDropped += path => Console.WriteLine("FileDropped: " + path);
      // Any failure is printed and sets exit code 1; the finally closes the form either way, so
      // Application.Run returns and cleanup runs.
      form.Shown += async (sender, e) => {
        try {
          await view.Initialize(cache);
          Console.WriteLine("Diagnostics: " + view.Diagnostics);
          // The stand-in's CoreWebView2 sits in the WebView2 control inside the view.
          var page = view.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2;
          page.DeliverWebMessage("{\"command\":\"ready\"}", page.Source);
          page.DeliverWebMessage("\"veldenor-drop-torrent\"", page.Source, Path.Combine(cache, "one.torrent"));
          // One drop message may carry several files; here two paths arrive together.
          page.DeliverWebMessage("\"veldenor-drop-torrent\"", page.Source, Path.Combine(cache, "a.torrent"), Path.Combine(cache, "b.torrent"));
          Console.WriteLine("Diagnostics: " + view.Diagnostics);
          var response = page.DeliverWebResourceRequest("https://example.com/track.js");
          Console.WriteLine("Request https://example.com/track.js: " + response.StatusCode + " " + response.ReasonPhrase);
          Console.WriteLine("Diagnostics: " + view.Diagnostics);
          view.Send("{\"type\":\"notice\",\"text\":\"已添加到下载队列\",\"close\":\"editor\"}");
          foreach (string posted in page.PostedMessages) Console.WriteLine("Posted: " + posted);
        } catch (Exception ex) {
          Console.WriteLine(ex);
          Environment.ExitCode = 1;
        } finally {
          form.Close();
        }
      };
      Application.Run(form);
      form.Dispose();
      // Runs only after Application.Run has returned and the form, with the view in it, is
      // disposed.
      Directory.Delete(cache, true);
    }
  }
}
