/*
 * Parses and validates BitTorrent input. Magnet links are reduced to one lowercase hex BTv1
 * info-hash and a rebuilt link. Torrent bytes go through the nested bencode parser into a
 * TorrentInfo with checked Windows-safe paths, sizes and the SHA-1 of the raw info dictionary. The
 * parser records where the top-level info value starts and ends, so both the hash and
 * WithPeerTracker reuse those exact original bytes instead of a re-encoding. Load, DhtPacket and
 * Read share the same size-limited, depth-limited parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalbeTra {
  /// <summary>
  /// Read fills Index (1-based), Path ('/'-separated, starting with the root name) and Length;
  /// Completed and Selected keep their defaults here.
  /// </summary>
  public class TorrentFileInfo {
    public int Index;
    public string Path;
    public long Length;
    public long Completed;
    public bool Selected;
  }

  public class TorrentInfo {
    /// <summary>
    /// Size cap checked by both Load and Read, so oversized input is refused before any parsing.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;
    public string Name, Hash;
    public long Total;
    public TorrentFileInfo[] Files;
    public bool Private;

    /// <summary>
    /// Accepts 2 to 8192 bytes whose root is a dictionary that consumes every byte; trailing data
    /// after the dictionary is rejected.
    /// </summary>
    internal static Dictionary<string, object> DhtPacket(byte[] bytes) {
      if (bytes.Length < 2 || bytes.Length > 8192) throw new Exception("DHT 数据长度无效");
      var reader = new Bencode(bytes); var result = reader.Read(0) as Dictionary<string, object>;
      if (result == null || reader.At != bytes.Length) throw new Exception("DHT 数据格式无效");
      return result;
    }

    public static bool IsBt(Download job) { return job.Kind == "magnet" || job.Kind == "torrent"; }

    /// <summary>
    /// Returns a rebuilt link holding only xt, dn and the deduplicated trackers, and drops every
    /// other parameter; parameters without '=' are skipped, and '+' becomes a space before
    /// unescaping.
    /// </summary>
    public static string Magnet(string text, out string hash, out string name) {
      if (string.IsNullOrWhiteSpace(text) || text.Length > 16384 || text.Any(char.IsControl) ||
        !text.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase) || text.Contains('#'))
        throw new Exception("请输入完整的 magnet:? 磁力链接");
      var hashes = new List<string>(); var trackers = new List<string>(); name = "";
      foreach (var item in text.Substring(8).Split('&')) {
        var pair = item.Split(new[] { '=' }, 2); if (pair.Length != 2) continue;
        var key = pair[0].ToLowerInvariant(); var value = Uri.UnescapeDataString(pair[1].Replace("+", " "));
        if (key == "xt" && value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase)) {
          var id = value.Substring(9);
          if (Regex.IsMatch(id, "^[a-fA-F0-9]{40}$")) hashes.Add(id.ToLowerInvariant());
          else if (Regex.IsMatch(id, "^[a-zA-Z2-7]{32}$")) {
            const string table = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            int bits = 0, buffer = 0; var decoded = new List<byte>();
            foreach (var ch in id.ToUpperInvariant()) {
              buffer = (buffer << 5) | table.IndexOf(ch); bits += 5;
              if (bits >= 8) { bits -= 8; decoded.Add((byte)(buffer >> bits)); buffer &= (1 << bits) - 1; }
            }
            hashes.Add(Hex(decoded.ToArray()));
          } else throw new Exception("磁力链接的 BTv1 哈希无效");
        }
        // Only the first dn is kept.
        if (key == "dn" && name.Length == 0) name = Util.Name(value);
        if (key == "tr") {
          // A tracker must be an absolute http, https or udp URI with a host and no user info; one
          // bad tracker rejects the whole link rather than being skipped.
          Uri tracker; if (value.Length > 2048 || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out tracker) || !new[] { "http", "https", "udp" }.Contains(tracker.Scheme) || string.IsNullOrEmpty(tracker.Host) || tracker.UserInfo.Length > 0) throw new Exception("磁力链接的 Tracker 地址无效");
          if (!trackers.Contains(value)) trackers.Add(value);
        }
      }
      // Several xt entries pass only if they name the same hash, so hex and base32 forms of one
      // hash collapse to a single lowercase value.
      if (hashes.Distinct().Count() != 1) throw new Exception("需要包含唯一 BTv1 哈希（urn:btih）的磁力链接；暂不支持纯 BTv2");
      if (trackers.Count > 32) throw new Exception("磁力链接的 Tracker 数量过多");
      // Fallback name uses the first 12 hex characters of the hash.
      hash = hashes[0]; if (name.Length == 0) name = "磁力任务 " + hash.Substring(0, 12);
      return "magnet:?xt=urn:btih:" + hash + "&dn=" + Uri.EscapeDataString(name) + string.Concat(trackers.Select(t => "&tr=" + Uri.EscapeDataString(t)));
    }

    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// The strict UTF-8 decoder throws on invalid bytes, which is turned into a user-facing error;
    /// non-string values are rejected too.
    /// </summary>
    static string Text(object value) {
      var b = value as byte[]; if (b == null) throw new Exception("种子文字字段无效");
      try { return new UTF8Encoding(false, true).GetString(b); } catch { throw new Exception("种子文件名不是有效 UTF-8，请使用 UTF-8 种子"); }
    }

    /// <summary>
    /// Validates one path component: not empty, at most 180 characters, not '.' or '..', no
    /// trailing space or dot, no control or invalid filename characters, and no reserved device
    /// name with or without an extension, e.g. 'nul.txt'.
    /// </summary>
    static string Part(object value) {
      var s = Text(value);
      if (s.Length == 0 || s.Length > 180 || s == "." || s == ".." || s.TrimEnd(' ', '.') != s ||
        s.Any(c => c < 32 || Path.GetInvalidFileNameChars().Contains(c)) ||
        Regex.IsMatch(s, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase))
        throw new Exception("种子包含不安全或不适用 Windows 的文件名");
      return s;
    }

    static object Get(Dictionary<string, object> dict, string key) {
      object v; return dict.TryGetValue(key, out v) ? v : null;
    }
    /// <summary>
    /// Value must be a bencoded integer (parsed as long) and not negative.
    /// </summary>
    static long Length(object value) {
      if (!(value is long) || (long)value < 0) throw new Exception("种子文件大小无效"); return (long)value;
    }

    /// <summary>
    /// Read may return fewer bytes than asked, hence the loop. A further byte after the expected
    /// length means the file grew while being read.
    /// </summary>
    public static byte[] Load(string path) {
      using (var stream = File.OpenRead(path)) {
        if (stream.Length <= 0 || stream.Length > MaxBytes) throw new Exception("种子文件为空或超过 4 MiB");
        var bytes = new byte[(int)stream.Length]; int offset = 0;
        while (offset < bytes.Length) {
          int read = stream.Read(bytes, offset, bytes.Length - offset);
          if (read == 0) throw new Exception("种子文件读取中断");
          offset += read;
        }
        if (stream.ReadByte() != -1) throw new Exception("种子文件在读取时发生变化");
        return bytes;
      }
    }

    public static TorrentInfo Read(byte[] bytes) {
      if (bytes.Length == 0 || bytes.Length > MaxBytes) throw new Exception("种子文件为空或超过 4 MiB");
      var reader = new Bencode(bytes);
      var root = reader.Read(0) as Dictionary<string, object>;
      if (root == null || reader.At != bytes.Length) throw new Exception("种子文件格式无效");
      var info = Get(root, "info") as Dictionary<string, object>;
      if (info == null || reader.InfoEnd <= reader.InfoStart) throw new Exception("种子缺少文件信息");
      // A pure BTv2 info dictionary has no pieces string, so its absence is reported as BTv2.
      if (!(Get(info, "pieces") is byte[])) throw new Exception("暂不支持纯 BTv2 种子，请使用 BTv1 或混合种子");
      // Both name forms are validated even though name.utf-8 is preferred, so an unsafe unused
      // name still rejects the torrent.
      if (Get(info, "name") != null) Part(Get(info, "name")); if (Get(info, "name.utf-8") != null) Part(Get(info, "name.utf-8"));
      var rootName = Part(Get(info, "name.utf-8") ?? Get(info, "name"));
      var files = new List<TorrentFileInfo>();
      var fileList = Get(info, "files") as List<object>;
      // An attr string containing 'l' marks a symlink; it is refused here for the root and below
      // for each entry.
      if (Get(info, "attr") is byte[] && Text(Get(info, "attr")).Contains("l")) throw new Exception("不支持符号链接种子");
      if (fileList == null) files.Add(new TorrentFileInfo { Index = 1, Path = rootName, Length = Length(Get(info, "length")) });
      else {
        if (fileList.Count == 0 || fileList.Count > 3000) throw new Exception("种子文件数量必须在 1–3000 之间");
        foreach (var item in fileList) {
          var entry = item as Dictionary<string, object>;
          if (entry == null || (Get(entry, "attr") is byte[] && Text(Get(entry, "attr")).Contains("l"))) throw new Exception("种子文件条目无效或包含符号链接");
          // Both path forms are checked component by component before the preferred path.utf-8
          // list is used.
          foreach (var key in new[] { "path", "path.utf-8" }) if (Get(entry, key) != null) { var raw = Get(entry, key) as List<object>; if (raw == null || raw.Count == 0 || raw.Count > 24) throw new Exception("种子文件路径无效"); foreach (var part in raw) Part(part); }
          var parts = (Get(entry, "path.utf-8") ?? Get(entry, "path")) as List<object>;
          if (parts == null || parts.Count == 0 || parts.Count > 24) throw new Exception("种子文件路径无效");
          files.Add(new TorrentFileInfo { Index = files.Count + 1, Path = rootName + "/" + string.Join("/", parts.Select(Part)), Length = Length(Get(entry, "length")) });
        }
      }
      // Duplicates are found without regard to case, so 'r/A' and 'r/a' clash as they would on
      // Windows.
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var file in files) if (!names.Add(file.Path)) throw new Exception("种子包含重复文件名");
      // Walks up each path's parents: with files 'r/a' and 'r/a/b', the parent 'r/a' is itself a
      // file, so the torrent is rejected.
      foreach (var file in files) {
        var parent = file.Path;
        while (parent.Contains('/')) { parent = parent.Substring(0, parent.LastIndexOf('/')); if (names.Contains(parent)) throw new Exception("种子包含冲突的文件和文件夹"); }
      }
      // Checked addition turns an overflowing total into a user-facing error.
      long total = 0; try { foreach (var file in files) total = checked(total + file.Length); } catch (OverflowException) { throw new Exception("种子总大小超出支持范围"); }
      long pieceLength = Length(Get(info, "piece length"));
      var pieces = (byte[])Get(info, "pieces");
      // Piece count must equal ceil(total / pieceLength): total 10 and piece length 4 give 9 / 4 +
      // 1 = 3 pieces, so 60 hash bytes. A total of zero is rejected.
      if (total <= 0 || pieceLength <= 0 || pieces.Length % 20 != 0 || pieces.Length / 20 != (total - 1) / pieceLength + 1) throw new Exception("种子数据块信息与文件大小不一致");
      // When present, private must be the integer 0 or 1.
      var privateValue = Get(info, "private"); if (privateValue != null && (!(privateValue is long) || (long)privateValue < 0 || (long)privateValue > 1)) throw new Exception("种子的私有标记无效");
      using (var sha1 = SHA1.Create()) {
        // Info-hash covers the exact original bytes of the info value as recorded by the parser.
        var hash = sha1.ComputeHash(bytes, reader.InfoStart, reader.InfoEnd - reader.InfoStart);
        return new TorrentInfo { Name = rootName, Hash = Hex(hash), Files = files.ToArray(), Total = total, Private = privateValue != null && (long)privateValue == 1 };
      }
    }

    /// <summary>
    /// Casts the root to a dictionary, so input is expected to have passed Read. The new tracker
    /// forms the first tier, followed by the existing tiers or, without a list, the single announce
    /// URL.
    /// </summary>
    internal static byte[] WithPeerTracker(byte[] bytes, string tracker) {
      var reader = new Bencode(bytes); var root = (Dictionary<string, object>)reader.Read(0);
      var tiers = new List<object> { new List<object> { Encoding.UTF8.GetBytes(tracker) } };
      var existing = Get(root, "announce-list") as List<object>;
      if (existing != null) tiers.AddRange(existing); else if (Get(root, "announce") is byte[]) tiers.Add(new List<object> { Get(root, "announce") });
      root["announce-list"] = tiers;
      using (var output = new MemoryStream()) {
        // Root keys are written in ordinal order while the info value is copied byte for byte, so
        // the info-hash stays the same.
        output.WriteByte((byte)'d');
        foreach (var pair in root.OrderBy(p => p.Key, StringComparer.Ordinal)) {
          Encode(output, Encoding.UTF8.GetBytes(pair.Key));
          if (pair.Key == "info") output.Write(bytes, reader.InfoStart, reader.InfoEnd - reader.InfoStart);
          else Encode(output, pair.Value);
        }
        output.WriteByte((byte)'e');
        return output.ToArray();
      }
    }

    /// <summary>
    /// Strings get a length prefix, integers become i...e, dictionaries are written with sorted
    /// keys, and any other value is treated as a list.
    /// </summary>
    static void Encode(Stream output, object value) {
      var bytes = value as byte[];
      if (bytes != null) { var prefix = Encoding.ASCII.GetBytes(bytes.Length + ":"); output.Write(prefix, 0, prefix.Length); output.Write(bytes, 0, bytes.Length); return; }
      if (value is long) { var data = Encoding.ASCII.GetBytes("i" + ((long)value).ToString(CultureInfo.InvariantCulture) + "e"); output.Write(data, 0, data.Length); return; }
      var dict = value as Dictionary<string, object>; output.WriteByte((byte)(dict == null ? 'l' : 'd'));
      if (dict != null) foreach (var pair in dict.OrderBy(p => p.Key, StringComparer.Ordinal)) { Encode(output, Encoding.UTF8.GetBytes(pair.Key)); Encode(output, pair.Value); }
      else foreach (var item in (List<object>)value) Encode(output, item);
      output.WriteByte((byte)'e');
    }

    /// <summary>
    /// Forward-only cursor over the input. The node counter spans the whole parse, capping it at
    /// 100000 values, and nesting is capped at depth 32.
    /// </summary>
    class Bencode {
      private readonly byte[] bytes;
      private int nodes;
      public int At, InfoStart, InfoEnd;
      public Bencode(byte[] input) { bytes = input; }
      public object Read(int depth) {
        if (depth > 32 || (++nodes) > 100000 || At >= bytes.Length) throw new Exception("种子结构过深或格式损坏");
        byte token = bytes[At++];
        // The pattern refuses leading zeros, '-0' and an empty number, so 'i042e' fails;
        // long.TryParse catches values out of range.
        if (token == 'i') {
          int start = At; while (At < bytes.Length && bytes[At] != 'e') At++;
          var text = Encoding.ASCII.GetString(bytes, start, At - start);
          long number; if (At >= bytes.Length || !Regex.IsMatch(text, "^(0|-?[1-9][0-9]*)$") || !long.TryParse(text, out number)) throw new Exception("种子整数无效");
          At++; return number;
        }
        if (token == 'l') {
          // The loop runs until 'e'; reaching the end of the data first throws.
          var list = new List<object>(); while (At < bytes.Length && bytes[At] != 'e') list.Add(Read(depth + 1));
          if (At++ >= bytes.Length) throw new Exception("种子列表损坏"); return list;
        }
        if (token == 'd') {
          var map = new Dictionary<string, object>(StringComparer.Ordinal);
          while (At < bytes.Length && bytes[At] != 'e') {
            // Keys must be strings of at most 256 bytes, valid UTF-8 and unique; their order is
            // not checked.
            var raw = Read(depth + 1) as byte[];
            if (raw == null || raw.Length > 256) throw new Exception("种子字段无效");
            var key = TorrentInfo.Text(raw);
            if (map.ContainsKey(key)) throw new Exception("种子存在重复字段");
            int valueStart = At; var value = Read(depth + 1);
            // Only the top-level info value is recorded: valueStart is its first byte and At is
            // one past its closing byte.
            if (depth == 0 && key == "info") { InfoStart = valueStart; InfoEnd = At; }
            map.Add(key, value);
          }
          if (At++ >= bytes.Length) throw new Exception("种子字典损坏"); return map;
        }
        if (token < '0' || token > '9') throw new Exception("种子编码无效");
        // Length prefix has at most 8 digits and no leading zero: in '05:' the second digit
        // arrives while size is still 0, so it throws, while '0:' is an empty string.
        int size = token - '0', digits = 1;
        while (At < bytes.Length && bytes[At] != ':') { byte t = bytes[At++]; if (t < '0' || t > '9' || ++digits > 8 || (digits > 1 && size == 0)) throw new Exception("种子字符串长度无效"); size = checked(size * 10 + t - '0'); }
        // Declared size must fit in the bytes left after the colon.
        if (At >= bytes.Length || bytes[At++] != ':' || size > bytes.Length - At) throw new Exception("种子字符串损坏");
        var result = new byte[size]; Buffer.BlockCopy(bytes, At, result, 0, size); At += size; return result;
      }
    }
  }
}
