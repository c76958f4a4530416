/*
 * Exercises Manager against a real aria2c copied from /usr/bin into a temporary root, with
 * components.json recording that copy's actual size and hash. A local HttpListener (Serve and
 * Answer) serves 6 MiB of seeded random bytes with ranged replies, an HTTP 500 path and a tracker
 * announce, and ranges records the start offset of every ranged request. Tests add tasks, then
 * poll through Until, which calls Tick and reads Snapshot every 150 ms until a condition holds or
 * time runs out. xUnit builds a new instance for each test, so every test has its own root, server
 * and data, and Dispose closes the server and deletes the root.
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
  public class ManagerTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "ruxget-manager-" + Guid.NewGuid().ToString("N"));
    readonly string folder;
    /// <summary>
    /// 6 MiB lets a throttled download be caught past 2 MiB and paused well before the end.
    /// </summary>
    readonly byte[] data = new byte[6 * 1024 * 1024];
    /// <summary>
    /// Filled from thread-pool threads while tests read it, so every access takes its lock.
    /// </summary>
    readonly List<long> ranges = new List<long>();
    /// <summary>
    /// delay is read by Answer on every chunk, so changing it takes effect in a response already
    /// under way; seeder is the port the tracker hands out.
    /// </summary>
    HttpListener server; string address; int delay, seeder;

    public ManagerTests() {
      folder = Path.Combine(root, "downloads");
      Directory.CreateDirectory(Path.Combine(root, "bin"));
      // The bundled aria2c, listed in components.json with its size and hash as the build does.
      string aria = Path.Combine(root, "bin", "aria2c.exe");
      File.Copy("/usr/bin/aria2c", aria);
      // Marks the copy executable so it can be started from the temporary bin folder.
      Process.Start("chmod", "+x " + aria).WaitForExit();
      // The entry records the copy's real byte length and its ComponentStore.Hash.
      File.WriteAllText(Path.Combine(root, "components.json"), "{\"components\":[{\"name\":\"aria2c.exe\",\"version\":\"debian\",\"bytes\":" + new FileInfo(aria).Length + ",\"sha256\":\"" + ComponentStore.Hash(aria) + "\",\"bundled\":true}]}");
      // Seed 7 gives the same 6 MiB every run, so a failing comparison repeats.
      new Random(7).NextBytes(data);
    }
    public void Dispose() { if (server != null) server.Close(); try { Directory.Delete(root, true); } catch (IOException) { } }

    // Serves data at /file.bin with ranges (delay ms per 64 KiB), and HTTP 500 at /fail.
    void Serve() {
      // The address ends in "/", so request paths such as "file.bin" append directly.
      address = "http://127.0.0.1:" + FreePort() + "/"; server = new HttpListener(); server.Prefixes.Add(address); server.Start();
      // GetContext throws once the server is closed, which ends this accept loop; each request is
      // answered on the thread pool so a slow response never holds up the next.
      new Thread(() => { while (server.IsListening) { HttpListenerContext c; try { c = server.GetContext(); } catch (Exception) { return; } ThreadPool.QueueUserWorkItem(_ => Answer(c)); } }) { IsBackground = true }.Start();
    }
    static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    void Answer(HttpListenerContext c) {
      try {
        if (c.Request.Url.AbsolutePath == "/fail") { c.Response.StatusCode = 500; c.Response.Close(); return; }
        // A tracker that names only the seeder.
        if (c.Request.Url.AbsolutePath == "/announce") { var peers = new byte[] { 127, 0, 0, 1, (byte)(seeder >> 8), (byte)seeder }; var reply = TorrentTests.Encode(TorrentTests.Dict("interval", 60L, "peers", peers)); c.Response.OutputStream.Write(reply, 0, reply.Length); c.Response.Close(); return; }
        long start = 0; string range = c.Request.Headers["Range"];
        // Substring(6) drops "bytes=" and the part before '-' is the start. For "bytes=2097152-"
        // the reply is 206 with "bytes 2097152-6291455/6291456".
        if (range != null) { start = long.Parse(range.Substring(6).Split('-')[0]); lock (ranges) ranges.Add(start); c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length); }
        c.Response.AddHeader("Accept-Ranges", "bytes"); c.Response.ContentLength64 = data.Length - start;
        // Sends 64 KiB chunks, sleeping delay ms after each; at 40 ms the 96 chunks take about 3.8
        // s.
        for (long at = start; at < data.Length; at += 65536) { c.Response.OutputStream.Write(data, (int)at, (int)Math.Min(65536, data.Length - at)); if (delay > 0) Thread.Sleep(delay); }
        c.Response.Close();
      } catch (Exception) { }
    }
    static Download Until(Manager m, string id, Func<Download, bool> done, int seconds = 40) {
      var watch = Stopwatch.StartNew(); Download job = null;
      // Each pass calls Tick so the Manager advances its tasks before the job is read again.
      while (watch.Elapsed.TotalSeconds < seconds) { m.Tick(); job = m.Snapshot().First(j => j.Id == id); if (done(job)) return job; Thread.Sleep(150); }
      // The message carries the last status, stage and error seen, to show where the task stalled.
      throw new Exception("timed out at " + job.Status + " " + job.Stage + " " + job.Error);
    }

    [Fact]
    public void FileDownloadCompletesThroughTheManager() {
      Serve();
      using (var m = new Manager(root)) {
        // A file of the same name is kept; the download gets another name.
        Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "file.bin"), "old");
        var job = m.Add(address + "file.bin", "file", 0, folder, null, false);
        // A new task keeps the link's file name as its title, waits in "等待下载", and has an Id of 16
        // lowercase hex digits.
        Assert.Equal("file.bin", job.Title); Assert.Equal("等待下载", job.Status); Assert.Matches("^[0-9a-f]{16}$", job.Id);
        var done = Until(m, job.Id, j => j.Status == "已完成" || j.Status == "失败");
        Assert.Equal("已完成", done.Status);
        // The old file keeps its content and the download lands beside it as file.1.bin.
        Assert.Equal(Path.Combine(folder, "file.1.bin"), done.File); Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "file.bin")));
        Assert.Equal(data, File.ReadAllBytes(done.File));
        Assert.Equal(data.Length, done.Transfer.Total); Assert.Equal(100, done.Progress);
      }
    }

    [Fact]
    public void PauseAndResumeContinueThePartialFile() {
      // 40 ms per 64 KiB holds the server near 1.6 MiB/s, so the pause happens mid-transfer.
      delay = 40; Serve();
      using (var m = new Manager(root)) {
        var job = m.Add(address + "file.bin", "file", 0, folder, null, false);
        Until(m, job.Id, j => j.Transfer != null && j.Transfer.Completed >= 2 * 1024 * 1024);
        m.Pause(job.Id);
        Assert.Equal("已暂停", m.Snapshot().Single().Status);
        // aria2's control file is kept after the pause, which is what lets the partial file be
        // continued.
        Assert.True(File.Exists(Path.Combine(folder, "file.bin.aria2")));
        // A Tick after pausing must not start the task again.
        m.Tick(); Assert.Equal("已暂停", m.Snapshot().Single().Status);
        // Delay is dropped so the continuation finishes quickly.
        delay = 0; m.Resume(job.Id);
        var done = Until(m, job.Id, j => j.Status == "已完成" || j.Status == "失败");
        Assert.Equal("已完成", done.Status);
        Assert.Equal(data, File.ReadAllBytes(done.File));
        // The continuation asked for the bytes after the kept data, so the server supports resume.
        lock (ranges) Assert.Contains(ranges, r => r >= 1024 * 1024);
        Assert.True(done.Transfer.Resume);
        // Pausing a finished task throws.
        Assert.Throws<Exception>(() => m.Pause(job.Id));
      }
    }

    [Fact]
    public void FailuresAndRefusedInput() {
      Serve();
      using (var m = new Manager(root)) {
        // The three-argument Add is used for a plain link.
        var job = m.Add(address + "fail", folder, false);
        var failed = Until(m, job.Id, j => j.Status == "失败" || j.Status == "已完成");
        Assert.Equal("失败", failed.Status); Assert.Contains("HTTP 500", failed.Error);
        // A failed task can be retried; a bad link or magnet never becomes a task.
        m.Resume(job.Id); Assert.Equal("等待下载", m.Snapshot().Single().Status);
        Assert.Throws<Exception>(() => m.Add("not a link", folder, false));
        // "zzzz" is not a valid info hash, so even with Kind "file" the magnet is refused.
        Assert.Throws<Exception>(() => m.Add("magnet:?xt=urn:btih:zzzz", "file", 0, folder, null, false));
        Assert.Throws<Exception>(() => m.AddMagnet("magnet:?xt=urn:btih:" + new string('a', 40) + "&tr=file:///etc/passwd", folder, false));
        // The blank line is skipped and the repeated link is added once, so two tasks are new: one
        // file and one magnet.
        Assert.Equal(2, m.AddMany(address + "a.bin\n\n" + address + "a.bin\nmagnet:?xt=urn:btih:" + new string('b', 40), "file", folder, 0, false));
        Assert.Equal(new[] { "file", "file", "magnet" }, m.Snapshot().Select(j => j.Kind));
        // With the first task gone, the two added from the list remain.
        m.Forget(job.Id, true);
        Assert.Equal(2, m.Snapshot().Count);
      }
    }

    [Fact]
    public void TasksAndSettingsSurviveARestart() {
      string id;
      using (var m = new Manager(root)) {
        Assert.Null(m.RecoveryNotice);
        // Saved twice, so settings.json has a .bak.
        m.Config.RateKiB = 512; m.Config.MaxConcurrent = 0; m.SaveSettings(); m.Save();
        id = m.Add("http://127.0.0.1:9/a.bin", folder, true).Id;
        m.Add("http://127.0.0.1:9/b.zip", folder, true);
      }
      string tasks = Path.Combine(root, "data", "tasks.json"), settings = Path.Combine(root, "data", "settings.json");
      using (var m = new Manager(root)) {
        Assert.Equal(512, m.Config.RateKiB);
        Assert.Equal(new[] { "a.bin", "b.zip" }, m.Snapshot().Select(j => j.Title));
        // Moves the second task to the front of the queue; the change is saved when this Manager
        // is disposed.
        m.QueuePriority(m.Snapshot()[1].Id, true);
      }
      // A damaged list or settings file comes back from its .bak; an interrupted task is stopped.
      var saved = Util.Json().Deserialize<List<Download>>(File.ReadAllText(tasks)); saved.ForEach(j => j.Status = "下载中");
      File.WriteAllText(tasks + ".bak", Util.Json().Serialize(saved)); File.WriteAllText(tasks, "{broken"); File.WriteAllText(settings, "[");
      using (var m = new Manager(root)) {
        // The notice reports both the restored list and the two running tasks it paused.
        Assert.Contains("任务列表已从备份恢复", m.RecoveryNotice); Assert.Contains("2 个进行中的任务已暂停", m.RecoveryNotice);
        Assert.Equal(512, m.Config.RateKiB);
        // Tasks read back as running are all paused on load rather than restarted.
        Assert.All(m.Snapshot(), j => Assert.Equal("已暂停", j.Status));
        m.Resume(id); m.Resume(m.Snapshot()[1].Id); m.Tick();
        // MaxConcurrent 0 still runs one task; the one moved to the front goes first.
        Assert.Equal(new[] { "排队中", "下载中" }, m.Snapshot().Select(j => j.Status));
      }
    }

    [Fact]
    public void TorrentWaitsForAChoiceThenDownloadsOnlyTheChosenFile() {
      // 60 MiB of zeros (never downloaded) and a small file whose data is already in place, so
      // aria2's check completes it without any peer.
      const int piece = 256 * 1024; var small = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("ruxget ", 5000)));
      var hashes = new MemoryStream();
      using (var sha = SHA1.Create()) {
        // big.bin is 240 pieces of zeros (60 MiB), so one zero-piece hash is written 240 times.
        var zero = sha.ComputeHash(new byte[piece]); for (int i = 0; i < 240; i++) hashes.Write(zero, 0, 20);
        // big.bin ends exactly on a piece boundary, so small.txt's pieces can be hashed from its
        // own bytes alone.
        for (int at = 0; at < small.Length; at += piece) hashes.Write(sha.ComputeHash(small, at, Math.Min(piece, small.Length - at)), 0, 20);
      }
      var info = TorrentTests.Dict("files", new List<object> { TorrentTests.Dict("length", 240L * piece, "path", new List<object> { "big.bin" }), TorrentTests.Dict("length", (long)small.Length, "path", new List<object> { "small.txt" }) },
        "name", "pack", "piece length", (long)piece, "pieces", hashes.ToArray());
      // The announce URL points at port 9 on loopback, where no tracker answers, so no peer is
      // ever found.
      string file = Path.Combine(root, "pack.torrent"); File.WriteAllBytes(file, TorrentTests.Encode(TorrentTests.Dict("announce", "http://127.0.0.1:9/announce", "info", info)));
      // small.txt is already in place under the torrent's name, so aria2's check finds it
      // complete.
      Directory.CreateDirectory(Path.Combine(folder, "pack")); File.WriteAllBytes(Path.Combine(folder, "pack", "small.txt"), small);
      using (var m = new Manager(root)) {
        var job = m.Add(file, "torrent", 0, folder, null, false);
        // A .torrent file carries its metadata, so the task is named from it and waits for a file
        // choice.
        Assert.Equal("等待选文件", job.Status); Assert.Equal("pack", job.Title); Assert.True(job.HasMetadata);
        // Paths are prefixed with the torrent's name, and no file is chosen at first.
        Assert.Equal(new[] { "pack/big.bin", "pack/small.txt" }, job.BtFiles.Select(f => f.Path)); Assert.All(job.BtFiles, f => Assert.False(f.Selected));
        // 240 × 262144 + 35000 = 62949560 bytes.
        Assert.Equal(240L * piece + small.Length, job.ExpectedSize);
        // A Tick does not start a torrent that still waits for a choice.
        m.Tick(); Assert.Equal("等待选文件", m.Snapshot().Single().Status);
        // Indexes count from 1, so with two files 3 is out of range while 2 picks small.txt.
        Assert.Throws<Exception>(() => m.SelectBtFiles(job.Id, new[] { 3 }));
        m.SelectBtFiles(job.Id, new[] { 2 });
        var done = Until(m, job.Id, j => j.Status == "已完成" || j.Status == "失败");
        Assert.Equal("已完成", done.Status);
        Assert.Equal(new[] { false, true }, done.BtFiles.Select(f => f.Selected));
        Assert.Equal(small.Length, done.BtFiles[1].Completed);
        // big.bin must be absent or empty, since none of it was chosen.
        Assert.False(File.Exists(Path.Combine(folder, "pack", "big.bin")) && new FileInfo(Path.Combine(folder, "pack", "big.bin")).Length > 0);
        m.Forget(job.Id, true);
        // Forgetting with true also removes the torrent's folder from disk.
        Assert.False(Directory.Exists(Path.Combine(folder, "pack")));
      }
    }

    [Fact]
    public void MagnetGetsItsFileListFromAPeerThenDownloads() {
      // A seeding aria2c on loopback, found through the test's tracker.
      Serve(); seeder = FreePort();
      var song = new byte[300000]; new Random(3).NextBytes(song);
      string seed = Path.Combine(root, "seed"), torrent = Path.Combine(root, "song.torrent"); Directory.CreateDirectory(seed); File.WriteAllBytes(Path.Combine(seed, "song.mp3"), song);
      var pieces = new MemoryStream();
      // 300000 bytes in 64 KiB pieces gives five hashes, four full pieces and a last one of 37856
      // bytes.
      using (var sha = SHA1.Create()) for (int at = 0; at < song.Length; at += 65536) pieces.Write(sha.ComputeHash(song, at, Math.Min(65536, song.Length - at)), 0, 20);
      var bytes = TorrentTests.Encode(TorrentTests.Dict("announce", address + "announce", "info", TorrentTests.Dict("length", (long)song.Length, "name", "song.mp3", "piece length", 65536L, "pieces", pieces.ToArray())));
      File.WriteAllBytes(torrent, bytes);
      // DHT and local peer discovery are off, so the test's tracker is the seed's only way to be
      // found.
      using (var peer = Process.Start(new ProcessStartInfo("/usr/bin/aria2c", "--quiet=true --dir=" + seed + " --seed-ratio=0 --enable-dht=false --bt-enable-lpd=false --check-integrity=true --listen-port=" + seeder + " " + torrent) { UseShellExecute = false }))
      using (var m = new Manager(root)) {
        try {
          // The magnet carries the info hash read back from the encoded torrent and the tracker's
          // URL, escaped.
          var job = m.AddMagnet("magnet:?xt=urn:btih:" + TorrentInfo.Read(bytes).Hash + "&tr=" + Uri.EscapeDataString(address + "announce"), folder, false);
          // Before its metadata arrives, the task is named from the first 12 characters of the
          // hash.
          Assert.Equal("磁力任务 " + TorrentInfo.Read(bytes).Hash.Substring(0, 12), job.Title); Assert.False(job.HasMetadata);
          // Under 50 MB, so it starts with every file once the list is known.
          var done = Until(m, job.Id, j => j.Status == "已完成" || j.Status == "失败" || j.Status == "等待选文件", 90);
          Assert.Equal("已完成", done.Status); Assert.Equal("song.mp3", done.Title);
          Assert.Equal(song, File.ReadAllBytes(Path.Combine(folder, "song.mp3")));
        } finally { peer.Kill(); }
      }
    }
  }
}
