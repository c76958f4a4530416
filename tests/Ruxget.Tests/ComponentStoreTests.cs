using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
namespace ZalbeTra.Tests {
// The component comes from a loopback server. The refusal of a redirect that lands on plain http
// outside loopback is not tested: it needs a non-loopback address, which cannot be served here.
public class ComponentStoreTests : IDisposable {
  readonly string root = Path.Combine(Path.GetTempPath(), "ruxget-components-" + Guid.NewGuid().ToString("N"));
  readonly HttpListener listener = new HttpListener();
  readonly List<string> requests = new List<string>();
  readonly byte[] data = new byte[200000];
  readonly string host;

  public ComponentStoreTests() {
    new Random(7).NextBytes(data);
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
    listener.Prefixes.Add(host); listener.Start();
    new Thread(Serve) { IsBackground = true }.Start();
  }
  public void Dispose() {
    listener.Close();
    try { Directory.Delete(root, true); } catch (IOException) { }
  }
  void Serve() {
    while (true) {
      HttpListenerContext c;
      try { c = listener.GetContext(); } catch (Exception) { return; }
      ThreadPool.QueueUserWorkItem(_ => {
        string path = c.Request.Url.AbsolutePath.TrimStart('/'), range = c.Request.Headers["Range"];
        int seen; lock (requests) { requests.Add(path + " " + range); seen = requests.Count(r => r.StartsWith(path + " ")); }
        try {
          if (path == "gone") c.Response.StatusCode = 404;
          else if (path == "cut" && seen == 1) {
            // cut/ declares every byte, sends half and drops the connection; later requests honour "bytes=N-".
            c.Response.ContentLength64 = data.Length; c.Response.OutputStream.Write(data, 0, data.Length / 2); c.Response.OutputStream.Flush(); c.Response.Abort(); return;
          } else if (path == "cut") {
            int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (from > 0) { c.Response.StatusCode = 206; c.Response.Headers["Content-Range"] = "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length; }
            c.Response.ContentLength64 = data.Length - from; c.Response.OutputStream.Write(data, from, data.Length - from);
          } else {
            // long/ declares and sends one byte too many; chunked/ hides the length and sends it anyway.
            var body = data.Concat(new byte[1]).ToArray();
            if (path == "chunked") c.Response.SendChunked = true; else c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
          }
          c.Response.Close();
        } catch (Exception) { }
      });
    }
  }
  ComponentStore Store(string path) {
    var hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    return new ComponentStore(Path.Combine(root, path), new[] { new ComponentSpec { name = "yt-dlp.exe", version = "t", sha256 = hash, bytes = data.Length, url = host + path, downloadSha256 = hash, downloadBytes = data.Length, bundled = false } });
  }

  [Fact]
  public void BrokenDownloadIsRetriedAndResumedFromThePartialFile() {
    var reports = new List<ComponentProgress>();
    var store = Store("cut");
    store.Ensure(new[] { "yt-dlp.exe" }, null, reports.Add, CancellationToken.None);
    // The retry asks only for the missing half, appends it, and the result passes both hashes.
    Assert.Equal(new[] { "cut ", "cut bytes=" + data.Length / 2 + "-" }, requests);
    Assert.Contains(reports, r => r.Message.Contains("自动重试"));
    Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "cut", "bin", "yt-dlp.exe")));
    Assert.True(store.Ready("yt-dlp.exe"));
    Assert.Empty(Directory.GetFiles(Path.Combine(root, "cut", "data", "components")));
  }

  [Fact]
  public void OversizeAndMissingDownloadsFailAtOnceAndInstallNothing() {
    foreach (var c in new[] { new[] { "long", "组件下载大小与固定版本不一致" }, new[] { "chunked", "组件下载超过预期大小" }, new[] { "gone", "HTTP 404" } }) {
      var store = Store(c[0]);
      var error = Assert.Throws<Exception>(() => store.Ensure(new[] { "yt-dlp.exe" }, null, null, CancellationToken.None));
      Assert.Contains(c[1], error.Message);
      // One request each: none of these is temporary, so none is retried.
      lock (requests) Assert.Single(requests, r => r.StartsWith(c[0] + " "));
      Assert.Empty(Directory.GetFiles(Path.Combine(root, c[0], "bin")));
      Assert.False(store.Ready("yt-dlp.exe"));
    }
  }
}
}
