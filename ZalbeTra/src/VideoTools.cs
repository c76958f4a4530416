using System.IO;
using System.Linq;
namespace ZalbeTra {
static class VideoTools {
  /// <summary>
  /// One line per video component of components.json (aria2c is the core, not a video
  /// component): name, pinned version and whether its verified file is in place.
  /// </summary>
  public static string[] Check(string dataDirectory) {
    var store = new ComponentStore(Path.GetDirectoryName(Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
    return store.Specs.Where(s => s.name != "aria2c.exe").Select(s => s.name + " " + s.version + "：" + (store.Ready(s.name) ? "已就绪" : "首次使用时准备")).ToArray();
  }
}
}
