using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace ZalbeTra {
/// <summary>
/// Runs yt-dlp from Root\bin: playlist probes here, downloads in Manager.Media.cs.
/// </summary>
static class DownloadService {
  /// <summary>
  /// A playlist becomes a catalog, a single video gives null; the probe only uses yt-dlp, which
  /// is fetched on first need.
  /// </summary>
  public static PlaylistCatalog ProbePlaylist(string urlOrPath, string proxy) {
    new ComponentStore(Util.Root).Ensure(new[] { "yt-dlp.exe" }, proxy, null, CancellationToken.None);
    return Catalog(Util.Root, urlOrPath, proxy, CancellationToken.None);
  }
  // The last path segment of a link, or the file name of a path; "" when there is none.
  public static string FileName(string urlOrPath) {
    Uri uri; string text = (urlOrPath ?? "").Trim();
    string name = Uri.TryCreate(text, UriKind.Absolute, out uri) && !uri.IsFile ? Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/').Split('/').Last()) : Path.GetFileName((uri != null ? uri.LocalPath : text).TrimEnd('/', '\\'));
    return name.Trim().Length == 0 ? "" : Util.Name(name);
  }
  internal static PlaylistCatalog Catalog(string root, string source, string proxy, CancellationToken cancel) {
    string error = null, text;
    using (var process = Start(root, new[] { "--ignore-config", "--encoding", "utf-8", "--flat-playlist", "-J" }.Concat(proxy.Length > 0 ? new[] { "--proxy", proxy } : new string[0]).Concat(Target(source)))) {
      process.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("ERROR:")) error = e.Data; };
      process.BeginErrorReadLine();
      // Cancelling ends yt-dlp, which closes its output and ends the read.
      using (cancel.Register(() => Kill(process))) { text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); }
      cancel.ThrowIfCancellationRequested();
      if (error != null && error.Contains("Unsupported URL")) throw new NotSupportedException(Failure(error, process.ExitCode));
      if (process.ExitCode != 0) throw new Exception(Failure(error, process.ExitCode));
    }
    var info = Util.Json().Deserialize<Dictionary<string, object>>(text);
    if (Util.Str(info, "_type", "") != "playlist") return null;
    object list; info.TryGetValue("entries", out list);
    var catalog = new PlaylistCatalog { Title = Util.Str(info, "title", ""), PlaylistTarget = Util.Str(info, "webpage_url") ?? Util.Str(info, "original_url") ?? source };
    foreach (var entry in (list as IEnumerable ?? new object[0]).OfType<IDictionary<string, object>>()) {
      double seconds;
      catalog.Entries.Add(new PlaylistEntry { Title = Util.Str(entry, "title", ""), Url = Util.Str(entry, "url") ?? Util.Str(entry, "webpage_url"),
        Duration = double.TryParse(Util.Str(entry, "duration", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ? seconds : (double?)null });
    }
    if (catalog.Entries.Count == 0) throw new NotSupportedException("没有找到可下载的视频");
    return catalog;
  }
  // A local file goes to yt-dlp as a file:// URL, which it only reads with --enable-file-urls.
  internal static string[] Target(string urlOrPath) {
    Uri uri; string text = (urlOrPath ?? "").Trim();
    if (Uri.TryCreate(text, UriKind.Absolute, out uri) && !uri.IsFile) return new[] { text };
    return new[] { "--enable-file-urls", new Uri(Path.GetFullPath(uri != null ? uri.LocalPath : text)).AbsoluteUri };
  }
  // ffmpeg and node are found through Root\bin, put first on the child's PATH.
  internal static Process Start(string root, IEnumerable<string> args) {
    string bin = Path.Combine(root, "bin");
    foreach (var name in new[] { "yt-dlp.exe", "ffmpeg.exe", "node.exe" }) MakeRunnable(Path.Combine(bin, name));
    var info = new ProcessStartInfo(Path.Combine(bin, "yt-dlp.exe"), string.Join(" ", args.Select(Util.Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    info.EnvironmentVariables["PATH"] = bin + Path.PathSeparator + info.EnvironmentVariables["PATH"];
    return Process.Start(info);
  }
  // Components and installed files are written without the Unix execute bit; Windows has none to
  // set.
  internal static void MakeRunnable(string file) { if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(file)) chmod(file, 493); }
  [DllImport("libc", SetLastError = true)] static extern int chmod(string path, int mode);
  // taskkill /T also ends the ffmpeg that yt-dlp started; elsewhere pkill -P ends the children
  // before their parent.
  internal static void Kill(Process process) {
    bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    try { using (var kill = Process.Start(new ProcessStartInfo(windows ? "taskkill" : "pkill", (windows ? "/T /F /PID " : "-KILL -P ") + process.Id) { UseShellExecute = false, CreateNoWindow = true })) kill.WaitForExit(); } catch (Win32Exception) { } catch (InvalidOperationException) { }
    try { process.Kill(); process.WaitForExit(10000); } catch (Win32Exception) { } catch (InvalidOperationException) { }
  }
  // The last ERROR: line of yt-dlp, without its report-a-bug advice.
  internal static string Failure(string error, int code) {
    if (error == null) return "视频下载失败（yt-dlp 退出码 " + code + "）";
    string text = Regex.Replace(error, @"^ERROR:\s*|;\s*please report this issue.*$", "");
    return (error.Contains("Unsupported URL") ? "没有找到可下载的视频：" : "视频下载失败：") + text;
  }
}
}
