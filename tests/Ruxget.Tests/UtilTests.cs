/*
 * Checks helpers used around task input and saved files. It covers pasted link lists, URL and
 * proxy validation, command-line quoting, path containment, per-kind output folders, opening saved
 * results and cookie sealing. Each test calls the helper directly and compares returned values or
 * exception message prefixes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
namespace ZalbeTra.Tests {
public class UtilTests {
  [Fact]
  public void BatchKeepsEachLinkOnceAndTakesAtMost100() {
    Assert.Equal(new[] { "http://a/1", "magnet:?xt=x", "http://A/1" }, Routes.SplitBatch(" http://a/1 \r\n\r\nmagnet:?xt=x\n\nhttp://A/1\rhttp://a/1\n"));
    Assert.Empty(Routes.SplitBatch(" \n\r\n"));
    // 100 distinct links plus repeats pass; a 101st distinct one is left out.
    var lines = Enumerable.Range(0, 100).Select(i => "http://h/" + i).ToList();
    // 200 lines, with each link present twice, collapse to 100, so repeats do not count toward the
    // cap.
    Assert.Equal(100, Routes.SplitBatch(string.Join("\n", lines.Concat(lines))).Count);
    Assert.DoesNotContain("http://h/x", Routes.SplitBatch(string.Join("\n", lines) + "\nhttp://h/x"));
  }

  [Fact]
  public void LinksAndProxiesAreRefusedUnlessWellFormed() {
    // Surrounding whitespace is trimmed before parsing.
    Assert.Equal("h", Util.Url("  http://h/f.zip ").Host);
    Util.Url("ftp://h/f"); Util.Url("magnet:?xt=urn:btih:" + new string('a', 40));
    // Refused cases: empty, no scheme, file and javascript schemes, embedded credentials, a magnet
    // without "?", and a 16393-character URL.
    foreach (var bad in new[] { "", "h/f.zip", "file:///tmp/x", "javascript:alert(1)", "http://u:p@h/f", "magnet:xt", "http://h/" + new string('a', 16384) })
      Assert.StartsWith("链接无效", Assert.Throws<Exception>(() => Util.Url(bad)).Message);
    // Empty and "system" are accepted as special values. Otherwise the cases require an http or
    // https URL with host and port and nothing past the root.
    foreach (var good in new[] { "", "system", "http://127.0.0.1:8080", "https://p:443/" }) Util.CheckProxy(good);
    foreach (var bad in new[] { "127.0.0.1:8080", "ftp://h:21", "http://h:1/path", "http://h:1/?a=1", "socks5://h:1" })
      Assert.StartsWith("代理地址无效", Assert.Throws<Exception>(() => Util.CheckProxy(bad)).Message);
  }

  [Fact]
  public void QuoteFollowsCommandLineRules() {
    Assert.Equal("plain", Util.Quote("plain"));
    Assert.Equal("\"\"", Util.Quote(""));
    Assert.Equal("\"a b\"", Util.Quote("a b"));
    // Trailing backslashes before the closing quote are doubled so they cannot escape it.
    Assert.Equal("\"C:\\my dir\\\\\"", Util.Quote("C:\\my dir\\"));
    Assert.Equal("\"say \\\"hi\\\"\"", Util.Quote("say \"hi\""));
    // A backslash run before a quote is doubled and the quote escaped, so a\"b yields three
    // backslashes and then the quote.
    Assert.Equal("\"a\\\\\\\"b\"", Util.Quote("a\\\"b"));
    // Backslashes not followed by a quote pass through, and text without spaces or quotes stays
    // bare.
    Assert.Equal("a\\b", Util.Quote("a\\b"));
    // An apostrophe alone still forces quoting.
    Assert.Equal("\"it's\"", Util.Quote("it's"));
  }

  [Fact]
  public void InDirectoryRejectsEscapes() {
    string root = Path.Combine(Path.GetTempPath(), "ruxget-root");
    // A directory counts as inside itself, and a trailing separator on the root makes no
    // difference.
    Assert.True(Util.InDirectory(root, root));
    Assert.True(Util.InDirectory(Path.Combine(root, "bin", "a.exe"), root + Path.DirectorySeparatorChar));
    // A ".." that leaves the root is caught, and a sibling that only shares the root as a string
    // prefix is not inside it.
    Assert.False(Util.InDirectory(Path.Combine(root, "..", "x"), root));
    Assert.False(Util.InDirectory(root + "-other", root));
  }

  [Fact]
  public void CategorizedTasksGoToTypeFolders() {
    // Keeps only the last path segment, the category folder placed under Destination.
    Func<Download, string> sub = j => Path.GetFileName(Util.OutputFolder(j, null));
    // Without Categorize, the destination is returned unchanged.
    Assert.Equal("d", Util.OutputFolder(new Download { Destination = "d", Kind = "video" }, null));
    Assert.Equal("视频", sub(new Download { Destination = "d", Categorize = true, Kind = "tracks" }));
    Assert.Equal("BT 下载", sub(new Download { Destination = "d", Categorize = true, Kind = "magnet" }));
    // For plain files the type comes from the Url extension with the query ignored, or from Title
    // regardless of case. Unmatched names go to a catch-all folder.
    Assert.Equal("压缩包", sub(new Download { Destination = "d", Categorize = true, Kind = "file", Url = "http://h/a.7z?x=1" }));
    Assert.Equal("程序", sub(new Download { Destination = "d", Categorize = true, Kind = "file", Title = "Setup.EXE" }));
    Assert.Equal("其他", sub(new Download { Destination = "d", Categorize = true, Kind = "file", Title = "a" }));
  }

  [Fact]
  public void SavedFileRefusesMissingFilesAndBrowserPrograms() {
    string dir = Path.Combine(Path.GetTempPath(), "ruxget-open-" + Guid.NewGuid().ToString("N"));
    try {
      Directory.CreateDirectory(dir); string exe = Path.Combine(dir, "setup.exe"); File.WriteAllText(exe, "x");
      // A missing file is reported as a returned message rather than thrown, for both Open and
      // Reveal.
      Assert.Equal("文件已不存在，可能已被移动或删除", SavedFile.Open(Path.Combine(dir, "gone.zip"), "http://h/gone.zip", true));
      Assert.Equal("文件已不存在，可能已被移动或删除", SavedFile.Reveal(Path.Combine(dir, "gone.zip")));
      // An existing executable is refused when the last argument is false.
      Assert.Equal("程序文件请在 Ruxget 桌面版中打开", SavedFile.Open(exe, "http://h/setup.exe", false));
    } finally { Directory.Delete(dir, true); }
  }

  [Fact]
  public void NetdiskCookieOpensOnlyWhatWasSealed() {
    string sealedValue = Netdisk.Protect("BDUSS=abc; STOKEN=d");
    // The sealed value must not expose the cookie text, yet Cookie must recover it exactly.
    Assert.DoesNotContain("BDUSS", sealedValue);
    Assert.Equal("BDUSS=abc; STOKEN=d", Netdisk.Cookie(new Download { NetdiskCookie = sealedValue }));
    // A base64 value that Protect did not produce throws instead of yielding a cookie.
    Assert.Throws<Exception>(() => Netdisk.Cookie(new Download { NetdiskCookie = Convert.ToBase64String(new byte[64]) }));
  }
}
}
