/*
 * Exercises the torrent parser through TorrentInfo.Read, Load and Magnet, building its inputs with
 * a small bencode writer. Dict turns alternating key/value arguments into a dictionary, Encode
 * serializes it canonically, Info yields a valid single-file info dictionary that each test
 * alters, and Read wraps that under an "info" key before parsing. Refused and the inline
 * Assert.Throws calls compare the exact exception message, so each case pins both the rejection
 * and its wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZalbeTra.Tests {
  public class TorrentTests {
    /// <summary>
    /// Arguments are read two at a time, so Dict("a", 1L) maps "a" to 1L. A repeated key keeps the
    /// later value, and an odd argument count throws on pairs[i + 1].
    /// </summary>
    internal static Dictionary<string, object> Dict(params object[] pairs) { var d = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1]; return d; }
    // Canonical bencode: keys in byte order, strings as UTF-8.
    internal static byte[] Encode(object value) {
      // Strings become UTF-8 bytes first so they share the byte-string path, and the length prefix
      // counts bytes, not characters.
      if (value is string) value = Encoding.UTF8.GetBytes((string)value);
      if (value is byte[]) { var b = (byte[])value; return Encoding.ASCII.GetBytes(b.Length + ":").Concat(b).ToArray(); }
      // Integers must be long, so 1000L gives i1000e. An int falls through to the list cast and
      // throws.
      if (value is long) return Encoding.ASCII.GetBytes("i" + value + "e");
      var dict = value as Dictionary<string, object>;
      // Ordinal comparison sorts by UTF-16 code unit, which matches byte order for the ASCII keys
      // used here. For example, "piece length" sorts before "pieces" because a space precedes 's'.
      var inner = dict != null ? dict.OrderBy(p => p.Key, StringComparer.Ordinal).SelectMany(p => Encode(p.Key).Concat(Encode(p.Value))) : ((List<object>)value).SelectMany(Encode);
      // Anything that is not a dictionary is taken to be a list and wrapped as l...e; a dictionary
      // is wrapped as d...e.
      return new[] { (byte)(dict != null ? 'd' : 'l') }.Concat(inner).Concat(new[] { (byte)'e' }).ToArray();
    }
    // One 1000-byte file in 256-byte pieces: 4 pieces, 80 bytes of hashes.
    static Dictionary<string, object> Info(params object[] changes) {
      var info = Dict("name", "a.bin", "length", 1000L, "piece length", 256L, "pieces", new byte[80]);
      // A null value deletes the key. This is how tests drop "length" for multi-file layouts or
      // drop "pieces".
      for (int i = 0; i < changes.Length; i += 2) { if (changes[i + 1] == null) info.Remove((string)changes[i]); else info[(string)changes[i]] = changes[i + 1]; }
      return info;
    }
    /// <summary>
    /// Wrapping in an outer dictionary puts the info dictionary under the "info" key, as in a whole
    /// torrent file.
    /// </summary>
    static TorrentInfo Read(Dictionary<string, object> info) { return TorrentInfo.Read(Encode(Dict("info", info))); }
    /// <summary>
    /// Assert.Throws demands exactly Exception, not a subtype, so the parser must throw the base
    /// type carrying this message.
    /// </summary>
    static void Refused(string message, byte[] bytes) { Assert.Equal(message, Assert.Throws<Exception>(() => TorrentInfo.Read(bytes)).Message); }
    static byte[] Text(string s) { return Encoding.ASCII.GetBytes(s); }

    [Fact]
    public void BencodeLimits() {
      // i-0e (negative zero) and i03e (leading zero) are refused as non-canonical integers.
      Refused("种子整数无效", Text("d4:infoi-0ee"));
      Refused("种子整数无效", Text("d4:infoi03ee"));
      // A string length with a leading zero is refused. The next case, 9:abc, claims nine bytes
      // where only four remain.
      Refused("种子字符串长度无效", Text("d4:info05:abcdee"));
      Refused("种子字符串损坏", Text("d4:info9:abce"));
      // Duplicate keys are refused even at the top level, outside the info dictionary.
      Refused("种子存在重复字段", Text("d1:ai1e1:ai2ee"));
      // Bytes trailing a complete top-level dictionary make the whole input invalid.
      Refused("种子文件格式无效", Encode(Dict("info", Info())).Concat(Text("x")).ToArray());
      // Forty nested lists are deeper than the parser accepts; only 40 is pinned here, not the
      // exact limit.
      Refused("种子结构过深或格式损坏", Text("d4:info" + new string('l', 40) + new string('e', 40) + "e"));
      Refused("种子文件为空或超过 4 MiB", new byte[0]);
      string big = Path.GetTempFileName();
      // An empty input and a file one byte over MaxBytes share one message. The large case goes
      // through Load, so the size check also covers reading from disk.
      try { File.WriteAllBytes(big, new byte[TorrentInfo.MaxBytes + 1]); Assert.Equal("种子文件为空或超过 4 MiB", Assert.Throws<Exception>(() => TorrentInfo.Load(big)).Message); } finally { File.Delete(big); }
    }

    [Fact]
    public void NamesMustBeSafeOnWindows() {
      // Reserved device names (with or without an extension), trailing dots or spaces, "..",
      // separators and the empty string are each refused.
      foreach (var name in new[] { "CON", "lpt1.txt", "a.", "a ", "..", "a/b", "" }) Assert.Equal("种子包含不安全或不适用 Windows 的文件名", Assert.Throws<Exception>(() => Read(Info("name", name))).Message);
      // The name.utf-8 field is checked too, even when the plain name is acceptable.
      Assert.Throws<Exception>(() => Read(Info("name", "ok", "name.utf-8", "NUL")));
      // 0xFF 0xFE is not valid UTF-8, so undecodable names are refused rather than patched.
      Assert.Equal("种子文件名不是有效 UTF-8，请使用 UTF-8 种子", Assert.Throws<Exception>(() => Read(Info("name", new byte[] { 0xff, 0xfe }))).Message);
      // Builds a multi-file info with "length" removed and each entry 500 bytes. Two entries total
      // 1000, which keeps the 80-byte piece field consistent.
      Func<string[][], Dictionary<string, object>> files = paths => Info("length", null, "files", paths.Select(p => (object)Dict("length", 500L, "path", p.Cast<object>().ToList())).ToList());
      // Names that differ only in case collide, as they would on a case-insensitive file system.
      Assert.Equal("种子包含重复文件名", Assert.Throws<Exception>(() => Read(files(new[] { new[] { "A.txt" }, new[] { "a.txt" } }))).Message);
      // "x" as a file plus "x/y" would need x to be both a file and a folder.
      Assert.Equal("种子包含冲突的文件和文件夹", Assert.Throws<Exception>(() => Read(files(new[] { new[] { "x" }, new[] { "x", "y" } }))).Message);
      var ok = Read(files(new[] { new[] { "x", "1.txt" }, new[] { "2.txt" } }));
      // Paths are joined under the torrent name with forward slashes, and the two files get
      // indexes 1 and 2 in torrent order.
      Assert.Equal(new[] { "a.bin/x/1.txt", "a.bin/2.txt" }, ok.Files.Select(f => f.Path)); Assert.Equal(new[] { 1, 2 }, ok.Files.Select(f => f.Index));
      Assert.Equal("不支持符号链接种子", Assert.Throws<Exception>(() => Read(Info("attr", "l"))).Message);
    }

    [Fact]
    public void PieceCountMustMatchTheSize() {
      Assert.Equal(1000, Read(Info()).Total);
      // 60 and 100 bytes give 3 and 5 hashes instead of 4, and 81 is not a multiple of 20.
      foreach (var pieces in new[] { new byte[60], new byte[100], new byte[81] }) Assert.Equal("种子数据块信息与文件大小不一致", Assert.Throws<Exception>(() => Read(Info("pieces", pieces))).Message);
      // A zero-length torrent with no pieces is refused; its message is not checked.
      Assert.Throws<Exception>(() => Read(Info("length", 0L, "pieces", new byte[0])));
      Assert.Equal("种子文件大小无效", Assert.Throws<Exception>(() => Read(Info("length", -1L))).Message);
      // Dropping "pieces" is reported as a pure v2 torrent.
      Assert.Equal("暂不支持纯 BTv2 种子，请使用 BTv1 或混合种子", Assert.Throws<Exception>(() => Read(Info("pieces", null))).Message);
      // A private value of 2 is refused, while 1 sets Private.
      Assert.Equal("种子的私有标记无效", Assert.Throws<Exception>(() => Read(Info("private", 2L))).Message);
      Assert.True(Read(Info("private", 1L)).Private);
    }

    [Fact]
    public void InfoHashIsTakenOverTheBytesAsWritten() {
      // Keys out of order: a re-encoding would hash differently.
      var info = Text("d6:lengthi1000e4:name5:a.bin12:piece lengthi256e6:pieces80:").Concat(new byte[80]).Concat(Text("e")).ToArray();
      var torrent = Text("d8:announce11:http://a/tr4:info").Concat(info).Concat(Text("e")).ToArray();
      // The expected hash is the SHA-1 of the info bytes exactly as written, as lowercase hex with
      // BitConverter's dashes stripped.
      string hash; using (var sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(info)).Replace("-", "").ToLowerInvariant();
      Assert.Equal(hash, TorrentInfo.Read(torrent).Hash);
    }

    [Fact]
    public void MagnetLinks() {
      string hash, name, hex = "c12fe1c06bba254a9dc9f519b335aa7c1367a88a";
      // The uppercase hex hash is lowercased, + in dn decodes to a space while %2B stays a literal
      // plus, and the unknown x parameter is dropped from the rebuilt link.
      string link = TorrentInfo.Magnet("magnet:?xt=urn:btih:" + hex.ToUpperInvariant() + "&xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKEK&dn=a+b%2B&x=1", out hash, out name);
      Assert.Equal(hex, hash); Assert.Equal("a b+", name);
      // The rebuilt link re-encodes the space as %20.
      Assert.Equal("magnet:?xt=urn:btih:" + hex + "&dn=a%20b%2B", link);
      // Without dn, the name falls back to a fixed label plus the first 12 hash characters.
      TorrentInfo.Magnet("magnet:?xt=urn:btih:" + hex, out hash, out name); Assert.Equal("磁力任务 c12fe1c06bba", name);
      // Refused cases: another scheme, a fragment, a malformed hash, a conflicting second hash, a
      // non-HTTP tracker, a tracker with user info, and a link with no hash.
      foreach (var bad in new[] { "http://x/", "magnet:?xt=urn:btih:" + hex + "#x", "magnet:?xt=urn:btih:xyz", "magnet:?xt=urn:btih:" + hex + "&xt=urn:btih:" + new string('0', 40), "magnet:?xt=urn:btih:" + hex + "&tr=ftp://t/", "magnet:?xt=urn:btih:" + hex + "&tr=http://u@t/", "magnet:?dn=x" })
        Assert.Throws<Exception>(() => TorrentInfo.Magnet(bad, out hash, out name));
      // Thirty-three tr parameters exceed the tracker cap.
      Assert.Throws<Exception>(() => TorrentInfo.Magnet("magnet:?xt=urn:btih:" + hex + string.Concat(Enumerable.Range(0, 33).Select(i => "&tr=http://t" + i + "/")), out hash, out name));
    }
  }
}
