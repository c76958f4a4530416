/*
 * Reports whether a browser extension with a fixed ID seems installed and which supported browser
 * is registered, and opens the extension's store page. Present and Browser share a refresh that
 * reruns at most every ten seconds. Detection succeeds from a marker file written by MarkSeen, or
 * from an Extensions folder with that ID in any Chrome or Edge profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ZalbeTra {
  static class ExtensionPresence {
    public const string StoreUrl = "https://chromewebstore.google.com/detail/nlhoddnpmoakgikfpdmdkjmahcaokbcl";
    static DateTime checkedAt = DateTime.MinValue;
    static bool present; static string browser;
    static string SeenFile { get { return Path.Combine(Util.Root, "data", "extension-seen.txt"); } }
    /// <summary>
    /// Writes the marker only once, holding the first UTC time in round-trip format; any I/O error
    /// is ignored.
    /// </summary>
    public static void MarkSeen() {
      try { if (!File.Exists(SeenFile)) { Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)); File.WriteAllText(SeenFile, DateTime.UtcNow.ToString("o")); } } catch { }
    }
    public static bool Present() { Refresh(); return present; }
    public static string Browser() { Refresh(); return browser; }
    static void Refresh() {
      if (DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(10)) return;
      checkedAt = DateTime.UtcNow; present = Find();
      // Chrome wins when both browsers are registered.
      browser = AppPath("chrome.exe") != null ? "Chrome" : AppPath("msedge.exe") != null ? "Edge" : null;
    }
    static bool Find() {
      try { if (File.Exists(SeenFile)) return true; } catch { }
      var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      foreach (var relative in new[] { @"Google\Chrome", @"Microsoft\Edge" }) {
        var userData = Path.Combine(local, relative, "User Data");
        try {
          if (!Directory.Exists(userData)) continue;
          // Profiles are the immediate subfolders of User Data, and an unreadable folder is
          // skipped rather than failing detection.
          foreach (var profile in Directory.GetDirectories(userData)) if (Directory.Exists(Path.Combine(profile, "Extensions", "nlhoddnpmoakgikfpdmdkjmahcaokbcl"))) return true;
        } catch { }
      }
      return false;
    }
    static string AppPath(string exe) {
      foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
        // The current user's hive is checked before the machine's. The default value is a path,
        // possibly quoted, that must exist on disk.
        try { using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) { var value = key == null ? null : (key.GetValue("") as string ?? "").Trim('"'); if (!String.IsNullOrEmpty(value) && File.Exists(value)) return value; } } catch { }
      }
      return null;
    }
    public static void Open() {
      var browserPath = AppPath("chrome.exe") ?? AppPath("msedge.exe");
      if (browserPath != null) {
        Process.Start(new ProcessStartInfo(browserPath, StoreUrl) { UseShellExecute = false }).Dispose(); return;
      }
      // Without a registered browser, the URL goes to the shell's default handler.
      Process.Start(new ProcessStartInfo(StoreUrl) { UseShellExecute = true });
    }
  }
}
