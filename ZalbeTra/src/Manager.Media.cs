using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace ZalbeTra {
/// <summary>
/// Video, audio and track tasks, run by yt-dlp with ffmpeg from Root\bin, and their covers.
/// </summary>
public partial class Manager {
  sealed class MediaRun { public readonly CancellationTokenSource Cancel = new CancellationTokenSource(); public System.Diagnostics.Process Process; public Thread Thread; }
  // Running media tasks by id, guarded by gate.
  readonly Dictionary<string, MediaRun> media = new Dictionary<string, MediaRun>();
  int thumbVersion;
  // One progress line of JSON per update, with the keys TransferData.VideoStatus reads.
  const string ProgressTemplate = "download:{\"title\":%(info.title)j,\"vcodec\":%(info.vcodec)j,\"acodec\":%(info.acodec)j,\"downloaded_bytes\":%(progress.downloaded_bytes)j,\"total_bytes\":%(progress.total_bytes)j,\"total_bytes_estimate\":%(progress.total_bytes_estimate)j,\"speed\":%(progress.speed)j,\"eta\":%(progress.eta)j,\"fragment_index\":%(progress.fragment_index)j,\"fragment_count\":%(progress.fragment_count)j}";

  public Download AddVideo(string url, string folder, int height, bool categorize) { var job = Media("video", url, folder, categorize, ""); job.Height = height; return Queue(job); }
  public Download AddAudio(string url, string folder, bool categorize) { return Queue(Media("audio", url, folder, categorize, "")); }
  public Download AddMediaTracks(string url, bool audio, bool subtitles, string folder, bool categorize, string title) { var job = Media("tracks", url, folder, categorize, title); job.Audio = audio; job.Subtitles = subtitles; return Queue(job); }
  public int AddPlaylist(PlaylistEntry[] chosen, string kind, string folder, int height, bool categorize) { return AddEntries(chosen, kind, folder, height, categorize).Count; }
  public List<Download> AddCollection(PlaylistCatalog catalog, PlaylistEntry[] chosen, string folder, string kind, bool categorize, bool collect) {
    return AddEntries(chosen, kind, folder, Config.VideoHeight, categorize);
  }
  List<Download> AddEntries(PlaylistEntry[] chosen, string kind, string folder, int height, bool categorize) {
    var added = new List<Download>();
    foreach (var entry in chosen.Where(e => e.selectable)) { var job = Media(kind == "audio" ? "audio" : "video", entry.Url, folder, categorize, entry.Title); job.Height = height; added.Add(Queue(job)); }
    return added;
  }
  // Web links and local files (a picked manifest or feed) are accepted; without a title the
  // media title replaces the link's name once yt-dlp reports it.
  Download Media(string kind, string url, string folder, bool categorize, string title) {
    Uri uri; url = (url ?? "").Trim();
    if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && !uri.IsFile) throw new Exception("视频链接无效，请输入 http 或 https 地址");
    return new Download { Id = NewId(), Kind = kind, Url = url, Status = "等待下载", Title = Util.Name(string.IsNullOrEmpty(title) ? DownloadService.FileName(url) : title), AutoName = string.IsNullOrEmpty(title), Destination = string.IsNullOrEmpty(folder) ? Config.Folder : folder, Categorize = categorize, Added = DateTime.UtcNow.Ticks, Stage = "", Speed = "" };
  }

  string Cover(string id) { return Path.Combine(DataDirectory, "media", id + ".jpg"); }
  public int ThumbVersion { get { lock (gate) return thumbVersion; } }
  public string[] ThumbIds() { string[] ids; lock (gate) ids = jobs.Select(j => j.Id).ToArray(); return ids.Where(id => File.Exists(Cover(id))).ToArray(); }
  public string ThumbData(string id) { try { return Convert.ToBase64String(File.ReadAllBytes(Cover(id))); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }
  // A new version makes the window try the missing cover again on its next pass.
  public void ThumbMissing(string id) { lock (gate) thumbVersion++; }

  /// <summary>
  /// Returns at once; a background thread prepares the components (准备组件), runs yt-dlp
  /// (下载中) and ends the task as 已完成 or 失败. A stopped run leaves the status to its caller.
  /// </summary>
  void StartMedia(Download job) {
    var run = new MediaRun();
    run.Thread = new Thread(() => RunMedia(job, run)) { IsBackground = true, Name = "media " + job.Id };
    lock (gate) { if (media.ContainsKey(job.Id)) return; media[job.Id] = run; job.Status = "下载中"; job.Stage = "正在检查组件"; job.Speed = ""; job.Error = null; }
    run.Thread.Start();
  }
  void RunMedia(Download job, MediaRun run) {
    string file = null, error = null; bool covered = File.Exists(Cover(job.Id));
    try {
      if (!Components.Ready(job)) {
        lock (gate) { if (run.Cancel.IsCancellationRequested) return; job.Status = "准备组件"; job.Stage = "正在准备组件"; job.Progress = 0; }
        Components.Ensure(Components.Needed(job), ProxyUrl, p => { lock (gate) if (!run.Cancel.IsCancellationRequested) { job.Stage = p.Message; job.Progress = p.Percent; } }, run.Cancel.Token);
      }
      lock (gate) { if (run.Cancel.IsCancellationRequested) return; job.Status = "下载中"; job.Stage = "正在读取视频信息"; job.Progress = 0; }
      file = Fetch(job, run);
    } catch (OperationCanceledException) { } catch (Exception e) { error = e.Message; }
    finally {
      lock (gate) {
        media.Remove(job.Id);
        if (!covered && File.Exists(Cover(job.Id))) thumbVersion++;
        if (!run.Cancel.IsCancellationRequested) {
          job.Stage = ""; job.Speed = "";
          if (error == null) { job.Status = "已完成"; job.File = file; job.Progress = 100; TransferData.Complete(job); }
          else { job.Status = "失败"; job.Error = error; }
        }
      }
      SaveTasks();
    }
  }
  // Runs yt-dlp once and returns the finished file; .part files stay for the next run to continue.
  string Fetch(Download job, MediaRun run) {
    string proxy = ProxyUrl, folder = Util.OutputFolder(job, null), record = Path.Combine(DataDirectory, "media", job.Id + ".file"), error = null;
    // An audio task works in a folder of its own: in the task's folder yt-dlp would take a finished
    // video of the same name as already downloaded and delete it once the sound is extracted.
    string workFolder = job.Kind == "audio" ? Path.Combine(DataDirectory, "media", job.Id) : folder;
    Directory.CreateDirectory(folder); Directory.CreateDirectory(workFolder); Directory.CreateDirectory(Path.GetDirectoryName(record)); File.Delete(record);
    var args = new List<string> { "--ignore-config", "--no-playlist", "--encoding", "utf-8", "--newline", "--continue", "--progress-template", ProgressTemplate,
      "--ffmpeg-location", Path.Combine(Root, "bin", "ffmpeg.exe"), "-o", Path.Combine(workFolder.Replace("%", "%%"), "%(title)s.%(ext)s"),
      "--write-thumbnail", "--convert-thumbnails", "jpg", "-o", "thumbnail:" + Path.Combine(DataDirectory.Replace("%", "%%"), "media", job.Id + ".%(ext)s"),
      // --print would silence the [Merger]-style lines, so the final path goes to a file.
      "--print-to-file", "after_move:filepath", record };
    if (proxy.Length > 0) args.AddRange(new[] { "--proxy", proxy });
    if (job.Kind == "audio") args.AddRange(new[] { "-f", "ba/b", "-x", "--audio-format", "mp3" });
    else if (job.Kind == "tracks") { args.AddRange(new[] { "-f", job.Audio ? "bv*+ba/b" : "bv/b" }); if (job.Subtitles) args.AddRange(new[] { "--write-subs", "--sub-langs", "all" }); }
    else args.AddRange(new[] { "-f", job.Height > 0 ? string.Format("bv*[height<={0}]+ba/b[height<={0}]/b", job.Height) : "bv*+ba/b" });
    args.AddRange(DownloadService.Target(job.Url));
    using (var process = DownloadService.Start(Root, args)) {
      process.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("ERROR:")) error = e.Data; };
      process.BeginErrorReadLine();
      // A stop that came before the process was recorded is applied here.
      bool stopped; lock (gate) { run.Process = process; stopped = run.Cancel.IsCancellationRequested; }
      if (stopped) DownloadService.Kill(process);
      string line;
      while ((line = process.StandardOutput.ReadLine()) != null) lock (gate) {
        if (run.Cancel.IsCancellationRequested) continue;
        if (line.StartsWith("{")) TransferData.VideoStatus(job, line);
        else if (line.StartsWith("[Merger]")) job.Stage = "正在合并";
        else if (line.StartsWith("[ExtractAudio]") || line.StartsWith("[VideoConvertor]")) job.Stage = "正在转换";
        else if (line.StartsWith("[Fixup")) job.Stage = "正在整理";
      }
      process.WaitForExit();
      run.Cancel.Token.ThrowIfCancellationRequested();
      if (process.ExitCode != 0) throw new Exception(DownloadService.Failure(error, process.ExitCode));
    }
    string path = File.Exists(record) ? File.ReadAllLines(record).LastOrDefault(l => l.Length > 0) : null;
    File.Delete(record);
    if (path == null || !File.Exists(path)) throw new Exception("视频下载失败：yt-dlp 没有给出下载的文件");
    if (workFolder == folder) return path;
    // The mp3 joins the folder; an mp3 of its name already there stays and stands for it, as
    // yt-dlp's own "already downloaded" would.
    string target = Path.Combine(folder, Path.GetFileName(path));
    if (!File.Exists(target)) File.Move(path, target);
    Directory.Delete(workFolder, true);
    return target;
  }
  // Ends the yt-dlp process (and its ffmpeg) or the component preparation and waits for the run;
  // partial files stay so the task can continue later.
  void StopMedia(Download job) {
    MediaRun run; System.Diagnostics.Process process;
    lock (gate) { if (!media.TryGetValue(job.Id, out run)) return; run.Cancel.Cancel(); process = run.Process; }
    if (process != null) DownloadService.Kill(process);
    // The run ends by taking gate, so it is awaited only when the caller does not hold gate.
    if (!Monitor.IsEntered(gate)) run.Thread.Join(15000);
  }
}
}
