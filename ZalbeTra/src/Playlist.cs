using System;
using System.Collections.Generic;
using System.Threading;
namespace ZalbeTra {
/// <summary>
/// A playlist read from yt-dlp's flat-playlist JSON; the page receives Title, PlaylistTarget and
/// Entries.
/// </summary>
public class PlaylistCatalog {
  public string Title, PlaylistTarget;
  public List<PlaylistEntry> Entries = new List<PlaylistEntry>();
}
public class PlaylistEntry {
  public string Title, Url;
  // Seconds, null when the site does not say.
  public double? Duration;
  // Only entries with a link can be downloaded.
  public bool selectable { get { return !string.IsNullOrEmpty(Url); } }
  public PlaylistEntry Clone() { return (PlaylistEntry)MemberwiseClone(); }
}
static class Playlist {
  public static PlaylistCatalog Read(Manager m, string source, Action<ComponentProgress> progress, CancellationToken ct) { return Read(m.Components, m.Root, m.ProxyUrl, source, progress, ct); }
  // Reading a list needs only yt-dlp; a single video is not a list.
  static PlaylistCatalog Read(ComponentStore store, string root, string proxy, string source, Action<ComponentProgress> progress, CancellationToken ct) {
    store.Ensure(new[] { "yt-dlp.exe" }, proxy, progress, ct);
    if (progress != null) progress(new ComponentProgress { Name = "yt-dlp.exe", Message = "正在读取列表…", Percent = 100 });
    var catalog = DownloadService.Catalog(root, source, proxy, ct);
    if (catalog == null) throw new Exception("这个链接不是播放列表，请按单个视频添加");
    return catalog;
  }
  // A trimmed absolute http or https link.
  public static string Source(string url) {
    Uri uri;
    if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) throw new Exception("播放列表链接无效，请输入 http 或 https 地址");
    return uri.AbsoluteUri;
  }
}
}
