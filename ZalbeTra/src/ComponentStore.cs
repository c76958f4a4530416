/*
 * Validates a manifest of four allowed executables and keeps them present and hash-verified in a
 * bin folder, downloading any missing or invalid one that isn't bundled. Ensure holds a
 * single-slot semaphore while EnsureCore walks the requested names. For each one, Ready checks
 * size and SHA-256, with the result cached by length and write time. If the check fails, Fetch
 * retries FetchOnce on transient network errors, and the download is hashed, optionally unzipped,
 * copied with an exact length, rehashed and moved into place. Partial downloads stay in a
 * per-version cache file, so a later call resumes them with an HTTP range request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace ZalbeTra {
  /// <summary>
  /// Sizes and hashes come in two pairs: bytes and sha256 describe the installed executable, while
  /// downloadBytes and downloadSha256 describe the fetched file. When archiveEntry is set, the
  /// fetched file is a zip and that entry is extracted.
  /// </summary>
  public class ComponentSpec {
    public string name, version, sha256, sourceURL, url, downloadSha256, archiveEntry;
    public long bytes, downloadBytes;
    public bool bundled;
  }
  class ComponentManifest { public ComponentSpec[] components = new ComponentSpec[0]; }
  public class ComponentProgress { public string Name, Message; public double Percent; public long Received, Total; }
  public class ComponentStore {
    readonly string root;
    /// <summary>
    /// Maps a component name to the "length:write-ticks" key it had when its hash last matched, so
    /// Ready can skip rehashing an unchanged file; it is guarded by checkGate.
    /// </summary>
    readonly Dictionary<string,string> checkedFiles = new Dictionary<string,string>();
    readonly object checkGate = new object();
    /// <summary>
    /// Lets only one Ensure run at a time, so two callers never write the same cache or .preparing
    /// file.
    /// </summary>
    readonly SemaphoreSlim prepareGate = new SemaphoreSlim(1, 1);
    public readonly ComponentSpec[] Specs;

    public ComponentStore(string directory, ComponentSpec[] specs = null) {
      root = Path.GetFullPath(directory);
      // Without explicit specs, the manifest is read from components.json in the root directory.
      Specs = specs ?? Util.Json().Deserialize<ComponentManifest>(File.ReadAllText(Path.Combine(root, "components.json"), Encoding.UTF8)).components;
      // Rejects a missing or empty list and duplicate names, since Ready and EnsureCore look specs
      // up with Single, which throws on duplicates.
      if (Specs == null || Specs.Length == 0 || Specs.Select(s => s.name).Distinct().Count() != Specs.Length) throw new Exception("组件清单无效，请重新安装 Ruxget");
      foreach (var spec in Specs) {
        // Each name must be one of the four known executables, with a positive size and a
        // 64-character lowercase hex hash.
        if (!new[] { "aria2c.exe", "yt-dlp.exe", "ffmpeg.exe", "node.exe" }.Contains(spec.name) || spec.bytes <= 0 || !IsHashText(spec.sha256))
          throw new Exception("组件清单无效");
        if (!spec.bundled) {
          Uri url;
          // Only non-bundled components are downloaded, so only they need an absolute https URL (a
          // loopback URL may use any scheme), a positive download size and a download hash.
          if (!Uri.TryCreate(spec.url, UriKind.Absolute, out url) || ((url.Scheme != "https" && !url.IsLoopback) || spec.downloadBytes <= 0 || !IsHashText(spec.downloadSha256))) throw new Exception("组件下载来源无效");
        }
      }
    }
    /// <summary>
    /// Uppercase hex is rejected, which matches the lowercase form Hash produces.
    /// </summary>
    static bool IsHashText(string value) { return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$"); }

    public static string Hash(string path) {
      using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Kind "tracks" and URLs whose path ends in .m3u8 or .mpd don't need node.exe. The path comes
    /// from AbsolutePath, so a query string can't hide the extension.
    /// </summary>
    public static bool NeedsNode(Download job) {
      var path = new Uri(job.Url).AbsolutePath;
      return job.Kind != "tracks" && !path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase);
    }
    public string[] Needed(Download job) {
      // Kind "file" needs only aria2c.exe; every other kind needs yt-dlp.exe and ffmpeg.exe, plus
      // node.exe when NeedsNode says so.
      if (job.Kind == "file") return new[] { "aria2c.exe" };
      return NeedsNode(job) ? new[] { "yt-dlp.exe", "ffmpeg.exe", "node.exe" } : new[] { "yt-dlp.exe", "ffmpeg.exe" };
    }
    public bool Ready(string name) {
      var spec = Specs.Single(s => s.name == name);
      var path = Path.Combine(root, "bin", name);
      if (!File.Exists(path)) return false;
      var info = new FileInfo(path);
      // A size mismatch fails without hashing. For example, a 4096-byte file last written at tick
      // 100 gives the key "4096:100", and any rewrite changes the ticks and forces a full hash.
      if (info.Length != spec.bytes) return false;
      var key = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
      lock (checkGate) { string cached; if (checkedFiles.TryGetValue(name, out cached) && cached == key) return true; }
      // Hashing runs outside the lock so slow reads don't block other checks, and only a match is
      // cached.
      var ok = Hash(path) == spec.sha256;
      if (ok) lock (checkGate) checkedFiles[name] = key;
      return ok;
    }
    public bool Ready(Download job) { return Needed(job).All(Ready); }

    public void Ensure(IEnumerable<string> names, string proxy, Action<ComponentProgress> report, CancellationToken cancel) {
      // Waiting honours cancellation, and the finally releases the slot even when preparation
      // throws.
      prepareGate.Wait(cancel);
      try { EnsureCore(names, proxy, report, cancel); }
      finally { prepareGate.Release(); }
    }
    void EnsureCore(IEnumerable<string> names, string proxy, Action<ComponentProgress> report, CancellationToken cancel) {
      // Duplicate names are dropped, and an unknown name makes Single throw before any work is
      // done.
      var needed = names.Distinct().Select(name => Specs.Single(s => s.name == name)).ToArray();
      for (int index = 0; index < needed.Length; index++) {
        cancel.ThrowIfCancellationRequested();
        var spec = needed[index];
        // Valid files are skipped. A bundled component that fails the check has no download
        // source, so it throws.
        if (Ready(spec.name)) continue;
        if (spec.bundled) throw new Exception("核心下载组件损坏，请重新运行 Ruxget 安装器");
        Action<long,long,string> progress = (done,total,stage) => {
          // Percent spreads the run evenly over the components: with three needed and the second
          // (index 1) half downloaded, 100 * (1 + 0.5) / 3 = 50.
          if (report != null) report(new ComponentProgress { Name = spec.name, Received = done, Total = total, Percent = 100 * (index + (total > 0 ? done / (double)total : 0)) / needed.Length, Message = stage + "（" + (index + 1) + "/" + needed.Length + "）：" + spec.name + (total > 0 ? " · " + Math.Min(100,(int)(100 * done / total)) + "%" : "") });
        };
        var cache = Path.Combine(root, "data", "components");
        Directory.CreateDirectory(cache);
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        // The version in the cache name keeps a partial download of one version from being resumed
        // for another. The target is written under a .preparing name and moved in only after it
        // verifies.
        var file = Path.Combine(cache, spec.name + "-" + spec.version + ".download");
        var target = Path.Combine(root, "bin", spec.name + ".preparing");
        Fetch(spec, file, proxy, progress, cancel);
        progress(spec.downloadBytes, spec.downloadBytes, "正在校验组件");
        cancel.ThrowIfCancellationRequested();
        // A bad download is renamed aside with a tick suffix, so the next attempt starts from zero
        // instead of resuming corrupt bytes.
        if (Hash(file) != spec.downloadSha256) {
          File.Move(file, file + ".invalid-" + DateTime.UtcNow.Ticks);
          throw new Exception("组件校验失败，未安装或运行。请检查网络后重试");
        }
        try {
          // With no archiveEntry the download itself is the executable; either way, Copy enforces
          // exactly spec.bytes.
          if (String.IsNullOrEmpty(spec.archiveEntry)) { using (var input = File.OpenRead(file)) using (var output = new FileStream(target, FileMode.Create, FileAccess.Write)) Copy(input, output, spec.bytes, cancel); }
          else using (var archive = ZipFile.OpenRead(file)) {
            var entry = archive.GetEntry(spec.archiveEntry);
            if (entry == null || entry.Length != spec.bytes) throw new Exception("组件压缩包内容不匹配");
            using (var input = entry.Open()) using (var output = new FileStream(target, FileMode.Create, FileAccess.Write)) Copy(input, output, spec.bytes, cancel);
          }
          // The written file is rehashed against sha256, because the download hash covers the zip
          // rather than the extracted entry.
          if (new FileInfo(target).Length != spec.bytes || Hash(target) != spec.sha256) throw new Exception("组件文件校验失败，未安装或运行");
          cancel.ThrowIfCancellationRequested();
          var final = Path.Combine(root, "bin", spec.name);
          // File.Replace needs an existing destination, so a first install uses Move instead.
          if (File.Exists(final)) File.Replace(target, final, null); else File.Move(target, final);
          // Dropping the cached key makes the next Ready call hash the new file.
          lock (checkGate) checkedFiles.Remove(spec.name);
          File.Delete(file);
          progress(spec.downloadBytes, spec.downloadBytes, "组件已就绪");
        } finally {
          // On any failure the half-written .preparing file is removed; the cache download stays
          // for resuming unless it was already deleted above.
          if (File.Exists(target)) File.Delete(target);
        }
      }
    }
    static void Copy(Stream input, Stream output, long maximum, CancellationToken cancel) {
      var buffer = new byte[64 * 1024]; long total = 0; int read;
      // Bytes are counted before writing, so output never grows past maximum, and a short input
      // fails after the loop.
      while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); total += read; if (total > maximum) throw new Exception("组件内容超过预期大小"); output.Write(buffer, 0, read); }
      if (total != maximum) throw new Exception("组件尚未下载完整，请重试");
    }
    void Fetch(ComponentSpec spec, string file, string proxy, Action<long,long,string> report, CancellationToken cancel) {
      // There are three attempts in total: attempts 0 and 1 may retry, and attempt 2 always
      // rethrows. Only WebException is retried, so size or range mismatches propagate immediately.
      for (var attempt = 0; ; attempt++) {
        try { FetchOnce(spec, file, proxy, report, cancel); return; } catch (WebException exception) {
          cancel.ThrowIfCancellationRequested();
          var response = exception.Response as HttpWebResponse;
          // Status 0 means there was no HTTP response, and the WebExceptionStatus then decides
          // whether the failure is transient.
          var status = (int)(response == null ? 0 : response.StatusCode);
          if (response != null) response.Close();
          bool temporary = status == 408 || status == 429 || status == 500 || status == 502 || status == 503 || status == 504 ||
            (status == 0 && new[] { WebExceptionStatus.ConnectFailure, WebExceptionStatus.ConnectionClosed, WebExceptionStatus.KeepAliveFailure, WebExceptionStatus.NameResolutionFailure, WebExceptionStatus.ProxyNameResolutionFailure, WebExceptionStatus.ReceiveFailure, WebExceptionStatus.SendFailure, WebExceptionStatus.Timeout, WebExceptionStatus.PipelineFailure }.Contains(exception.Status));
          if (!temporary || attempt >= 2)
            throw new Exception("视频组件未准备完成" + (status > 0 ? "（HTTP " + status + "）" : "") + "；已保留下载进度。请检查网络或代理后点击「继续 / 重试」", exception);
          // The report uses the bytes already on disk, because FetchOnce resumes from there on the
          // next attempt.
          report(File.Exists(file) ? new FileInfo(file).Length : 0, spec.downloadBytes, "连接中断，正在自动重试（" + (attempt + 1) + "/2）");
          // Backs off 500 ms, then 1000 ms. WaitOne returns true only when cancellation fires
          // during the wait.
          if (cancel.WaitHandle.WaitOne(500 * (attempt + 1))) cancel.ThrowIfCancellationRequested();
        }
      }
    }
    /// <summary>
    /// Turns a mid-stream IOException into a ReceiveFailure WebException, so Fetch treats it as
    /// transient and retries.
    /// </summary>
    static int ReadNetwork(Stream input, byte[] buffer) {
      try { return input.Read(buffer, 0, buffer.Length); }
      catch (IOException exception) { throw new WebException("组件下载连接中断", exception, WebExceptionStatus.ReceiveFailure, null); }
    }
    void FetchOnce(ComponentSpec spec, string file, string proxy, Action<long,long,string> report, CancellationToken cancel) {
      var done = File.Exists(file) ? new FileInfo(file).Length : 0;
      // A cache file longer than expected can't be a prefix of the download, so it is moved aside
      // and the fetch restarts. A file of exactly the expected length returns without a request
      // and is verified by the caller.
      if (done > spec.downloadBytes) { File.Move(file, file + ".invalid-" + DateTime.UtcNow.Ticks); done = 0; }
      if (done == spec.downloadBytes) return;
      // Adds TLS 1.2 to the process-wide protocol set without removing the others.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      var request = (HttpWebRequest)WebRequest.Create(spec.url);
      request.UserAgent = "Veldenor/" + Updater.CurrentVersion;
      request.Timeout = 30000; request.ReadWriteTimeout = 30000;
      // Loopback URLs bypass any configured proxy.
      request.Proxy = new Uri(spec.url).IsLoopback || String.IsNullOrEmpty(proxy) ? null : new WebProxy(proxy);
      if (done > 0) request.AddRange(done);
      // Cancellation aborts the request, which unblocks a pending GetResponse or Read.
      using (cancel.Register(() => request.Abort())) {
        cancel.ThrowIfCancellationRequested();
        using (var response = (HttpWebResponse)request.GetResponse()) {
          // Redirects are followed, so the final URI is rechecked against the same
          // https-or-loopback rule as the manifest.
          if (response.ResponseUri.Scheme != "https" && !response.ResponseUri.IsLoopback) throw new Exception("组件下载被重定向到不安全地址");
          // A server that ignores the range answers 200 with the whole file, so done resets to 0
          // and the file is recreated below. A 206 reply must start exactly at the requested
          // offset.
          bool resuming = done > 0 && response.StatusCode == HttpStatusCode.PartialContent;
          if (resuming) {
            var range = response.Headers["Content-Range"] ?? "";
            if (!range.StartsWith("bytes " + done + "-")) throw new Exception("组件续传范围不匹配，请重试");
          } else { done = 0; }
          // ContentLength is -1 when unknown, which skips this check. Otherwise the body must be
          // the remaining bytes: resuming at 400 of 1000 bytes, it must be 600.
          if (response.ContentLength >= 0 && response.ContentLength != spec.downloadBytes - done) throw new Exception("组件下载大小与固定版本不一致");
          using (var input = response.GetResponseStream())
          using (var output = new FileStream(file, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) {
            var buffer = new byte[64 * 1024]; long total = done; int read; long reported = 0;
            report(total, spec.downloadBytes, "正在准备组件");
            while ((read = ReadNetwork(input, buffer)) > 0) {
              cancel.ThrowIfCancellationRequested();
              total += read; if (total > spec.downloadBytes) throw new Exception("组件下载超过预期大小");
              output.Write(buffer, 0, read);
              // Reports are throttled to one per 1,500,000 ticks (150 ms) plus one at completion;
              // reported starts at 0, so the first chunk always reports.
              var now = DateTime.UtcNow.Ticks; if (now - reported > 1500000 || total == spec.downloadBytes) { reported = now; report(total, spec.downloadBytes, "正在准备组件"); }
            }
            // An early close is raised as a ReceiveFailure WebException, so Fetch retries and
            // resumes from the bytes written.
            if (total != spec.downloadBytes) throw new WebException("组件下载连接提前关闭", WebExceptionStatus.ReceiveFailure);
          }
        }
      }
    }
  }
}
