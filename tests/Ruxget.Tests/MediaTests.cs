/*
 * Tests video and audio tasks, the fetching of video components and feed reading against a
 * loopback HttpListener that serves a dictionary of byte arrays. The constructor uses the
 * machine's ffmpeg to make a one-second clip, an HLS copy of it and a cover image, then adds an
 * HTML page with JSON-LD, an RSS feed and a page with no video. Components copies aria2c in as
 * bundled and lists yt-dlp, ffmpeg and node.exe as downloads from this server, with their hashes
 * in components.json. Wait ticks the Manager until every given task has finished or failed, or 60
 * s pass. files, ranges and asked are shared with request threads, always under the lock on files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
namespace ZalbeTra.Tests {
// Video components and media come from a loopback server; yt-dlp and ffmpeg are the machine's own.
public class MediaTests : IDisposable {
  readonly string root = Path.Combine(Path.GetTempPath(), "ruxget-media-" + Guid.NewGuid().ToString("N"));
  readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
  readonly HttpListener listener = new HttpListener();
  /// <summary>
  /// ranges holds the Range header of each slow/ request, or "" when it has none; asked holds the
  /// raw URL of every request.
  /// </summary>
  readonly List<string> ranges = new List<string>(), asked = new List<string>();
  readonly string host;

  public MediaTests() {
    // Port 0 makes the system choose a free port, which is read and released before the listener
    // takes it.
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
    listener.Prefixes.Add(host); listener.Start();
    new Thread(Serve) { IsBackground = true }.Start();
    string work = Path.Combine(root, "src");
    Directory.CreateDirectory(Path.Combine(work, "hls")); Directory.CreateDirectory(Path.Combine(root, "bin"));
    // One second of a test pattern at 160x120 and 10 fps with a sine tone, encoded as H.264 and
    // AAC.
    Run("-f lavfi -i testsrc=duration=1:size=160x120:rate=10 -f lavfi -i sine=duration=1 -shortest -c:v libx264 -c:a aac " + work + "/clip.mp4");
    // The clip is copied into HLS segments without re-encoding; list size 0 keeps every segment in
    // the playlist.
    Run("-i " + work + "/clip.mp4 -c copy -f hls -hls_list_size 0 " + work + "/hls/index.m3u8");
    Run("-f lavfi -i testsrc=size=64x48 -frames:v 1 " + work + "/cover.png");
    // Keys are paths relative to src, such as "clip.mp4" and "hls/index.m3u8", matching request
    // paths.
    foreach (var f in Directory.GetFiles(work, "*", SearchOption.AllDirectories)) files[f.Substring(work.Length + 1)] = File.ReadAllBytes(f);
    // A page naming the clip and its cover in JSON-LD, a feed of two videos, a page without video.
    files["page.html"] = Encoding.UTF8.GetBytes("<html><head><script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"VideoObject\",\"name\":\"封面 视频\",\"thumbnailUrl\":\"" + host + "cover.png\",\"contentUrl\":\"" + host + "clip.mp4\"}</script></head><body></body></html>");
    // The first item names clip.mp4 with a duration of 00:01; the second names the HLS playlist
    // and gives no duration.
    files["feed.xml"] = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss version=\"2.0\" xmlns:itunes=\"http://www.itunes.com/dtds/podcast-1.0.dtd\"><channel><title>测试列表</title><link>" + host + "</link>" +
      "<item><title>第一集</title><enclosure url=\"" + host + "clip.mp4\" type=\"video/mp4\" length=\"1\"/><itunes:duration>00:01</itunes:duration></item>" +
      "<item><title>Second</title><enclosure url=\"" + host + "hls/index.m3u8\" type=\"application/x-mpegURL\"/></item></channel></rss>");
    files["plain.html"] = Encoding.UTF8.GetBytes("<html><body>nothing here</body></html>");
  }
  public void Dispose() {
    listener.Close();
    try { Directory.Delete(root, true); } catch (IOException) { }
  }
  void Serve() {
    while (true) {
      HttpListenerContext c;
      // GetContext throws once the listener is closed in Dispose, which ends this loop.
      try { c = listener.GetContext(); } catch (Exception) { return; }
      ThreadPool.QueueUserWorkItem(_ => {
        // The path is unescaped so names with escaped characters match the dictionary's keys.
        string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'), range = c.Request.Headers["Range"];
        // slow/ sends 2 KiB every 150 ms and honours "bytes=N-" ranges, so a download can be paused and continued.
        bool slow = path.StartsWith("slow/"); byte[] data; lock (files) { files.TryGetValue(slow ? path.Substring(5) : path, out data); if (slow) ranges.Add(range ?? ""); asked.Add(c.Request.RawUrl); }
        try {
          // Only slow/ honours ranges: for "bytes=4096-" Substring(6) and TrimEnd leave "4096",
          // and the reply is a 206.
          int from = slow && range != null ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
          c.Response.StatusCode = data == null ? 404 : from > 0 ? 206 : 200;
          if (data != null) {
            if (from > 0) c.Response.Headers["Content-Range"] = "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length;
            c.Response.ContentLength64 = data.Length - from;
            // Each 2 KiB chunk is flushed, so the client sees partial data; slow/ then sleeps 150
            // ms, about 13 KB/s.
            for (int at = from; at < data.Length; at += 2048) { c.Response.OutputStream.Write(data, at, Math.Min(2048, data.Length - at)); c.Response.OutputStream.Flush(); if (slow) Thread.Sleep(150); }
          }
          c.Response.Close();
        } catch (Exception) { }
      });
    }
  }
  /// <summary>
  /// -y lets ffmpeg overwrite output, and each run finishes before the next file is made from it.
  /// </summary>
  static void Run(string args) { using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y " + args) { UseShellExecute = false })) p.WaitForExit(); }
  /// <summary>
  /// Returns the first PATH folder's file of that name; First throws when none has it.
  /// </summary>
  internal static string Which(string name) { return Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(d => Path.Combine(d, name)).First(File.Exists); }
  /// <summary>
  /// Lowercase hex SHA-256 without dashes, the form the sha256 fields are written in.
  /// </summary>
  static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

  // components.json as the build writes it: aria2c bundled, the video components served here;
  // `bad` gets a wrong download hash.
  void Components(string bad) {
    File.Copy(Which("aria2c"), Path.Combine(root, "bin", "aria2c.exe"));
    var aria2 = File.ReadAllBytes(Path.Combine(root, "bin", "aria2c.exe"));
    // Marked bundled with the copy's real hash and size, so aria2c never has to be fetched.
    var list = new List<string> { "{\"name\":\"aria2c.exe\",\"version\":\"debian\",\"sha256\":\"" + Hash(aria2) + "\",\"bytes\":" + aria2.Length + ",\"bundled\":true}" };
    lock (files) {
      files["yt-dlp.exe"] = File.ReadAllBytes(Which("yt-dlp")); files["ffmpeg.exe"] = File.ReadAllBytes(Which("ffmpeg"));
      // yt-dlp 2023.03.04 never calls node, so a small stand-in keeps the fetch fast.
      files["node.exe"] = Encoding.ASCII.GetBytes("#!/bin/sh\n");
      // The three video components are listed as not bundled, to be fetched from this server's
      // url, with the download hash replaced only for the one named by bad.
      foreach (var name in new[] { "yt-dlp.exe", "ffmpeg.exe", "node.exe" })
        list.Add("{\"name\":\"" + name + "\",\"version\":\"debian\",\"sha256\":\"" + Hash(files[name]) + "\",\"bytes\":" + files[name].Length + ",\"url\":\"" + host + name + "\",\"downloadSha256\":\"" + (name == bad ? new string('0', 64) : Hash(files[name])) + "\",\"downloadBytes\":" + files[name].Length + ",\"bundled\":false}");
    }
    File.WriteAllText(Path.Combine(root, "components.json"), "{\"components\":[" + string.Join(",", list) + "]}");
  }
  /// <summary>
  /// Returns when every task has reached "已完成" or "失败", or after 60 s without throwing, leaving the
  /// verdict to the caller's assertions.
  /// </summary>
  static Download[] Wait(Manager m, params string[] ids) {
    var end = DateTime.UtcNow.AddSeconds(60);
    while (true) {
      m.Tick();
      // Results keep the order of ids, so callers index them as they passed them.
      var jobs = ids.Select(id => m.Snapshot().First(j => j.Id == id)).ToArray();
      if (jobs.All(j => j.Status == "已完成" || j.Status == "失败") || DateTime.UtcNow > end) return jobs;
      Thread.Sleep(200);
    }
  }

  [Fact]
  public void VideoAndAudioDownloadThroughTheManagerAfterComponentsArePrepared() {
    // null names no component, so every download hash is right.
    Components(null);
    using (var m = new Manager(root)) {
      string folder = Path.Combine(root, "out");
      var video = m.AddVideo(host + "page.html", folder, 720, true);
      var audio = m.AddAudio(host + "hls/index.m3u8", folder, false);
      // Nothing is served under gone/, so this task must fail with a 404.
      var missing = m.AddVideo(host + "gone/index.m3u8", folder, 720, false);
      var done = Wait(m, video.Id, audio.Id, missing.Id);
      // The task's Error is given as the message, so a failure shows why.
      Assert.True(done[0].Status == "已完成", done[0].Error);
      // The media title replaces the link's name and names the file in the 视频 subfolder.
      Assert.Equal("封面 视频", done[0].Title);
      Assert.Equal(Path.Combine(folder, "视频", "封面 视频.mp4"), done[0].File);
      Assert.Equal(files["clip.mp4"], File.ReadAllBytes(done[0].File));
      Assert.Equal(files["clip.mp4"].Length, done[0].Transfer.Total);
      Assert.True(done[1].Status == "已完成", done[1].Error);
      // The audio from the HLS playlist is named after index.m3u8 and lands in the folder itself,
      // not in the 视频 subfolder.
      Assert.Equal(Path.Combine(folder, "index.mp3"), done[1].File);
      Assert.True(new FileInfo(done[1].File).Length > 0);
      Assert.Equal("失败", done[2].Status);
      Assert.StartsWith("视频下载失败：", done[2].Error); Assert.Contains("404", done[2].Error);
      // The page's cover arrives as a jpg.
      Assert.True(m.ThumbVersion > 0);
      Assert.Equal(new[] { video.Id }, m.ThumbIds());
      var cover = Convert.FromBase64String(m.ThumbData(video.Id));
      // A JPEG starts with the bytes FF D8, so the png cover was converted.
      Assert.Equal(new byte[] { 0xff, 0xd8 }, cover.Take(2));
      // Sound of the same page beside its finished video leaves the video as it was.
      string shelf = Path.GetDirectoryName(done[0].File);
      // Audio of the same page is added into the folder that holds the finished video.
      var sound = Wait(m, m.AddAudio(host + "page.html", shelf, false).Id)[0];
      Assert.True(sound.Status == "已完成", sound.Error);
      Assert.Equal(files["clip.mp4"], File.ReadAllBytes(done[0].File));
      // Ordinal order puts .mp3 before .mp4; exactly these two files are present.
      Assert.Equal(new[] { "封面 视频.mp3", "封面 视频.mp4" }, Directory.GetFiles(shelf).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }
  }

  [Fact]
  public void PauseStopsYtDlpAndResumeContinuesThePartialFile() {
    Components(null);
    using (var m = new Manager(root)) {
      // yt-dlp writes to a .part file beside the final name until the download ends.
      string folder = Path.Combine(root, "out"), part = Path.Combine(folder, "clip.mp4.part");
      var job = m.AddVideo(host + "slow/clip.mp4", folder, 0, false);
      var end = DateTime.UtcNow.AddSeconds(30);
      // One Tick, then polling every 20 ms until the .part file exists and holds data, for at most
      // 30 s.
      for (m.Tick(); !File.Exists(part) || new FileInfo(part).Length == 0; Thread.Sleep(20)) Assert.True(DateTime.UtcNow < end, "no partial file");
      m.Pause(job.Id);
      Assert.Equal("已暂停", m.Snapshot().First(j => j.Id == job.Id).Status);
      long kept = new FileInfo(part).Length;
      Thread.Sleep(500);
      // The size has not moved 500 ms after the pause, so the download is stopped.
      Assert.Equal(kept, new FileInfo(part).Length);
      m.Resume(job.Id);
      var done = Wait(m, job.Id)[0];
      Assert.True(done.Status == "已完成", done.Error);
      Assert.Equal(files["clip.mp4"], File.ReadAllBytes(done.File));
      // The continuation asked for the bytes from the kept length on.
      lock (files) Assert.Contains("bytes=" + kept + "-", ranges);
    }
  }

  [Fact]
  public void ComponentWithWrongHashIsRefused() {
    // ffmpeg.exe is listed with a download hash that does not match its served bytes.
    Components("ffmpeg.exe");
    using (var m = new Manager(root)) {
      var job = m.AddVideo(host + "hls/index.m3u8", Path.Combine(root, "out"), 1080, false);
      var failed = Wait(m, job.Id)[0];
      Assert.Equal("失败", failed.Status);
      Assert.Equal("组件校验失败，未安装或运行。请检查网络后重试", failed.Error);
      // The refused component is never placed in bin.
      Assert.False(File.Exists(Path.Combine(root, "bin", "ffmpeg.exe")));
      // yt-dlp reads as ready, while ffmpeg and node are still listed to prepare at first use.
      Assert.Equal(new[] { "yt-dlp.exe debian：已就绪", "ffmpeg.exe debian：首次使用时准备", "node.exe debian：首次使用时准备" }, VideoTools.Check(m.DataDirectory));
    }
  }

  [Fact]
  public void FeedBecomesACatalogAndASingleVideoDoesNot() {
    Components(null);
    using (var m = new Manager(root)) {
      var messages = new List<string>();
      // The read goes through the proxy of the settings (this server), which is asked for the whole link.
      m.Config.Proxy = host;
      // Source is given the link with spaces around it, and the catalog's target comes back
      // trimmed.
      var catalog = Playlist.Read(m, Playlist.Source(" " + host + "feed.xml "), p => { lock (messages) messages.Add(p.Message); }, CancellationToken.None);
      Assert.Equal("测试列表", catalog.Title);
      Assert.Equal(host + "feed.xml", catalog.PlaylistTarget);
      Assert.Equal(new[] { "第一集", "Second" }, catalog.Entries.Select(e => e.Title));
      // "00:01" reads as 1.0 second; the HLS item has no duration.
      Assert.Equal(new double?[] { 1.0, null }, catalog.Entries.Select(e => e.Duration));
      Assert.True(catalog.Entries.All(e => e.selectable));
      Assert.Equal("正在读取列表…", messages.Last());
      // Requests through a proxy carry the absolute URL, so the raw URL recorded is the full feed
      // link.
      lock (files) Assert.Contains(host + "feed.xml", asked);
      // A direct video link gives no catalog, and a page with no video throws
      // NotSupportedException.
      Assert.Null(DownloadService.Catalog(root, host + "clip.mp4", "", CancellationToken.None));
      Assert.Throws<NotSupportedException>(() => DownloadService.Catalog(root, host + "plain.html", "", CancellationToken.None));
      // Clones of the entries are passed in; each becomes a task of kind "audio", in feed order.
      var added = m.AddCollection(catalog, catalog.Entries.Select(e => e.Clone()).ToArray(), root, "audio", false, false);
      Assert.Equal(new[] { "第一集", "Second" }, added.Select(j => j.Title));
      Assert.All(added, j => Assert.Equal("audio", j.Kind));
    }
  }
}
}
