/*
 * Tests the installer's Installation class and its setup program against a temporary folder and a
 * registry key made per test under HKEY_CURRENT_USER. The payload is the zip embedded in the built
 * WelroRia.exe, whose path is found relative to the test assembly. Apply writes files and registry
 * values under those roots and returns a receipt; Snapshot records files and values so a rejected
 * payload can be shown to have changed nothing; Rewrite edits the payload's manifest to make bad
 * payloads. One test starts the setup program itself in quiet update mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ZalbeTra.Tests {
  /// <summary>
  /// xUnit makes a new instance for each test, so each test has its own root folder and registry
  /// key, cleaned up in Dispose.
  /// </summary>
  public class SetupTests : IDisposable {
    // tests/Ruxget.Tests/bin/<Configuration>/net48 -> ZalbeTra/WelroRia/bin/<Configuration>/net48
    // (CodeBase, as the test runner may shadow-copy the assembly elsewhere)
    static readonly string Here = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);
    /// <summary>
    /// Five levels up from net48 reach the repository root; the configuration name is the parent
    /// folder's name, so bin/Debug/net48 maps to ZalbeTra/WelroRia/bin/Debug/net48/WelroRia.exe.
    /// </summary>
    static readonly string Setup = Path.GetFullPath(Path.Combine(Here, "..", "..", "..", "..", "..", "ZalbeTra", "WelroRia", "bin", Path.GetFileName(Path.GetDirectoryName(Here)), "net48", "WelroRia.exe"));
    /// <summary>
    /// These paths are relative to the test key, because the installer is given reg instead of the
    /// real user root.
    /// </summary>
    const string Proto = @"Software\Classes\zalbetra", Chrome = @"Software\Google\Chrome\NativeMessagingHosts\org.veldenor.desktop", Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalbeTra";
    readonly string root = Path.Combine(Path.GetTempPath(), "ruxget-setup-" + Guid.NewGuid().ToString("N"));
    readonly string keyPath = @"Software\RuxgetTests\" + Guid.NewGuid().ToString("N");
    readonly RegistryKey reg;

    public SetupTests() { reg = Registry.CurrentUser.CreateSubKey(keyPath); }
    public void Dispose() {
      reg.Dispose();
      // The false argument means no exception when the key is already gone.
      Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
      if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    static byte[] Payload() {
      // LoadFile loads the setup program from its path so its embedded payload resource can be
      // read.
      using (var s = Assembly.LoadFile(Setup).GetManifestResourceStream("VeldenorPayload"))
      using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    /// <summary>
    /// The payload bytes are wrapped in a fresh stream on each call, so one array can be applied
    /// many times.
    /// </summary>
    InstallReceipt Apply(byte[] payload) { return Installation.Apply(root, reg, new MemoryStream(payload), Setup, false); }
    /// <summary>
    /// Returns null when the key is missing, so removed keys and removed values both compare equal
    /// to null.
    /// </summary>
    object Value(string path, string name) { using (var k = Registry.CurrentUser.OpenSubKey(keyPath + @"\" + path)) return k == null ? null : k.GetValue(name); }
    string In(string relative) { return Path.Combine(root, relative); }

    // Files outside data/ with their hashes, then every registry value under the test key.
    string Snapshot() {
      // Files under data are left out, so this checks only installed files; each path is paired
      // with its hash and the list is sorted so two snapshots compare as strings.
      var lines = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(In("data"))).OrderBy(f => f).Select(f => f + " " + ComponentStore.Hash(f)).ToList();
      Action<RegistryKey, string> walk = null;
      // Walks the key tree depth-first in name order, writing each value as path|name=value.
      walk = (k, p) => {
        lines.AddRange(k.GetValueNames().OrderBy(n => n).Select(n => p + "|" + n + "=" + k.GetValue(n)));
        foreach (var name in k.GetSubKeyNames().OrderBy(n => n)) using (var sub = k.OpenSubKey(name)) walk(sub, p + @"\" + name);
      };
      walk(reg, "");
      return string.Join("\n", lines);
    }

    // The payload with its manifest's file list changed, and optionally an entry added.
    static byte[] Rewrite(byte[] payload, Action<List<InstalledFile>> change, string extra = null) {
      // The bytes go into a MemoryStream that can grow, because Update mode rewrites the archive
      // in place.
      var m = new MemoryStream(); m.Write(payload, 0, payload.Length);
      // leaveOpen keeps the stream usable after the archive is disposed, and disposing it writes
      // the changes, so ToArray runs only after the block.
      using (var zip = new ZipArchive(m, ZipArchiveMode.Update, true)) {
        var entry = zip.GetEntry("payload-manifest.json");
        List<InstalledFile> files;
        using (var r = new StreamReader(entry.Open())) files = Util.Json().Deserialize<PayloadManifest>(r.ReadToEnd()).files.ToList();
        // The manifest entry is deleted and created again, since Update mode cannot replace an
        // entry's contents in place.
        change(files); entry.Delete();
        using (var w = new StreamWriter(zip.CreateEntry("payload-manifest.json").Open())) w.Write(Util.Json().Serialize(new { files }));
        if (extra != null) using (var w = new StreamWriter(zip.CreateEntry(extra).Open())) w.Write("x");
      }
      return m.ToArray();
    }

    [Fact]
    public void InstallUpdateAndUninstall() {
      // A default value already set under the protocol key shows whether install remembers it and
      // uninstall puts it back.
      using (var k = reg.CreateSubKey(Proto)) k.SetValue("", "old");
      var payload = Payload();
      var first = Apply(payload);
      var files = Util.Json().Deserialize<PayloadManifest>(new StreamReader(new ZipArchive(new MemoryStream(payload)).GetEntry("payload-manifest.json").Open()).ReadToEnd()).files;
      Assert.Contains(files, f => f.Path == "bin/aria2c.exe");
      // Every file in the manifest was written with its listed hash.
      foreach (var f in files) Assert.Equal(f.Sha256, ComponentStore.Hash(In(f.Path)));
      // The setup program copies itself into the root as WelroRia.exe.
      Assert.Equal(ComponentStore.Hash(Setup), ComponentStore.Hash(In("WelroRia.exe")));
      var host = Util.Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(In("native-host.json")));
      Assert.Equal(In("Ruxget.exe"), host["path"]);
      Assert.Contains("chrome-extension://" + Installation.Identity(root) + "/", ((IEnumerable)host["allowed_origins"]).Cast<object>());
      Assert.Equal(In("native-host.json"), Value(Chrome, ""));
      Assert.Equal(Installation.PairCommand(root), Value(Proto + @"\shell\open\command", ""));
      Assert.Equal(root, Value(Uninstall, "InstallLocation"));
      Assert.Equal(1, Value(Uninstall, "NoModify"));
      var saved = Util.Json().Deserialize<InstallReceipt>(File.ReadAllText(In("installation.json")));
      Assert.Equal(new[] { first.Id, root }, new[] { saved.Id, saved.Root });
      // The receipt lists one more file than the manifest.
      Assert.Equal(files.Length + 1, saved.Files.Length);

      // An update keeps the id and what the registry held before the first install.
      var second = Apply(payload);
      Assert.Equal(first.Id, second.Id);
      var values = second.Registry.SelectMany(g => g.Values).ToList();
      // After a second apply, the stored before-value is still "old", the value from before the
      // first install, not the one the first install wrote.
      Assert.Equal("old", values.Single(v => v.Path == Proto && v.Name == "").Before);
      Assert.False(values.Single(v => v.Name == "InstallLocation").Exists);

      // Uninstall needs the receipt's id; it then removes unchanged files only and keeps data.
      File.AppendAllText(In("README.md"), "edited");
      File.WriteAllText(In("data/tasks.json"), "[]");
      // A wrong id throws and leaves the install in place, as the next line checks.
      Assert.Throws<Exception>(() => Installation.Uninstall(root, reg, new string('0', 32)));
      Assert.True(File.Exists(In("Ruxget.exe")));
      Installation.Uninstall(root, reg, first.Id);
      // The edited README and the data folder stay after uninstall.
      Assert.True(File.Exists(In("README.md")) && File.Exists(In("data/tasks.json")));
      foreach (var gone in new[] { "Ruxget.exe", "WelroRia.exe", "components.json", "identity.json", "native-host.json", "installation.json", "bin" })
        Assert.False(File.Exists(In(gone)) || Directory.Exists(In(gone)), gone);
      Assert.Equal("old", Value(Proto, ""));
      // The URL Protocol value added by install is removed, while the default goes back to "old".
      Assert.Null(Value(Proto, "URL Protocol"));
      Assert.Null(Value(Chrome, ""));
      Assert.Null(Value(Uninstall, "InstallLocation"));
    }

    [Fact]
    public void BadPayloadChangesNothing() {
      var payload = Payload();
      Apply(payload);
      string before = Snapshot();
      // Only the manifest hash of Ruxget.exe is changed; the file in the zip is not.
      var badHash = Rewrite(payload, files => files.Single(f => f.Path == "Ruxget.exe").Sha256 = new string('0', 64));
      // The message names the file whose hash failed.
      Assert.Equal("安装包文件校验失败：Ruxget.exe", Assert.Throws<Exception>(() => Apply(badHash)).Message);
      // A name outside the allowed set, even with a right hash (sha256 of "x").
      var foreign = Rewrite(payload, files => files.Add(new InstalledFile { Path = "WelroRia.exe", Sha256 = "2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881" }), "WelroRia.exe");
      Assert.Equal("安装包含受保护路径", Assert.Throws<Exception>(() => Apply(foreign)).Message);
      // Neither failed apply changed any file or registry value.
      Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void QuietUpdateInstalls() {
      bool mono = Type.GetType("Mono.Runtime") != null;
      // Mono splits the argument string like a shell, where a backslash escapes the next character.
      string args = "--update 0 --root " + Util.Quote(root) + " --registry " + Util.Quote(mono ? keyPath.Replace(@"\", @"\\") : keyPath);
      // Under Mono the program is started through mono with its path as the first argument;
      // elsewhere it is started directly.
      using (var p = Process.Start(new ProcessStartInfo(mono ? "mono" : Setup, mono ? Util.Quote(Setup) + " " + args : args) { UseShellExecute = false })) {
        // Waits up to 120,000 ms, two minutes, for the update to exit.
        Assert.True(p.WaitForExit(120000));
        Assert.Equal(0, p.ExitCode);
      }
      // A quiet update installs the program and its tools and writes data/update/done.json.
      Assert.True(File.Exists(In("Ruxget.exe")) && File.Exists(In("bin/aria2c.exe")) && File.Exists(In("data/update/done.json")));
      Assert.Equal(root, Util.Json().Deserialize<InstallReceipt>(File.ReadAllText(In("installation.json"))).Root);
      Assert.Equal(In("native-host.json"), Value(Chrome, ""));
    }
  }
}
