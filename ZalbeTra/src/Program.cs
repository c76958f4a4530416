using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalbeTra {
  static class Program {
    [STAThread] static int Main(string[] args) {
      // The browser starts the native host with the calling extension's origin as the first
      // argument; stdin and stdout then carry the frames.
      if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal)) return BrowserBridge.Native(args[0]);
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      try {
        // zalbetra://pair/<id> from the extension's "一键重新配对": the user confirms on the desktop.
        if (args.Length > 1 && args[0] == "--pair") {
          string id = Installation.PairId(args[1]);
          if (MessageBox.Show("允许这个浏览器扩展连接 Ruxget？\n\n扩展 ID：" + id, "连接 Ruxget 浏览器插件", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
          BrowserBridge.Register(id);
          MessageBox.Show("已连接 Ruxget 插件。回到浏览器检查连接即可。", "Ruxget", MessageBoxButtons.OK, MessageBoxIcon.Information);
          return 0;
        }
        // Review runs beside a real instance: no mutex, no update, preview mode.
        string review = args.Length > 1 && (args[0] == "--review" || args[0] == "--native-review") ? args[0] : null;
        Mutex running = null;
        if (review == null) {
          bool first;
          running = new Mutex(true, @"Local\" + Util.PipeName, out first);
          // A second start only brings the running window forward.
          if (!first) {
            // A first instance that is still starting does not listen yet; its window comes up anyway.
            try {
              using (var pipe = new NamedPipeClientStream(".", Util.PipeName, PipeDirection.InOut)) {
                pipe.Connect(3000);
                BrowserBridge.WriteFrame(pipe, Encoding.UTF8.GetBytes("{\"action\":\"show\"}"));
                BrowserBridge.ReadFrame(pipe);
              }
            } catch (TimeoutException) { }
            return 0;
          }
          // A downloaded update is installed before the program starts; setup restarts it with
          // the same arguments.
          if (Updater.Launch(Path.Combine(Util.Root, "data"), true, args)) return 0;
        }
        using (running) {
          var manager = new Manager(Util.Root);
          using (var window = new MainWindow(manager, review != null)) {
            if (review == "--review") window.Review(args[1]);
            else {
              if (review != null) { window.PrepareNativeReview(args[1]); window.Shown += delegate { window.BeginInvoke(new Action(() => window.NewDownload(null))); }; }
              else if (args.Contains("--background")) window.PrepareBackgroundStart();
              // The framed layout belongs to the web interface; without its library the native
              // window keeps the system frame.
              if (review == null && File.Exists(Path.Combine(Util.Root, "MilaLor.dll"))) window.PreparePluginLayout();
              Application.Run(window);
            }
          }
        }
        return 0;
      } catch (Exception e) {
        MessageBox.Show(e.Message, "Ruxget", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 1;
      }
    }
  }
}
