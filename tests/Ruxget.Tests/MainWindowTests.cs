/*
 * Drives the WinForms MainWindow end to end on a throwaway folder and checks what a user would
 * see. Start writes components.json and a tasks.json of fixture downloads, points Util.Root at
 * that folder, builds a Manager and shows the window, and puts everything back on Dispose. Tests
 * reach private fields and methods by name through reflection (Get, Call) and read the grid's
 * order from the Download kept in each row's Tag. Every window test hands its body to Sta, which
 * runs it on one shared STA thread and rethrows any failure on the test's own thread. The last
 * test instead starts the program under mono as a native messaging host and exchanges one framed
 * request.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests point Util.Root at their temporary root, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalbeTra.Tests {
public class MainWindowTests {
    // The program's start on a temporary root (Util.Root is the program folder in a real run),
    // with tasks.json already there and the window shown.
    sealed class Start : IDisposable {
        /// <summary>
        /// A GUID in "N" form (32 hex digits) gives each Start its own folder, so files left by one
        /// test never reach the next.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ruxget-window-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured when the field initializers run, before the constructor overwrites Util.Root,
        /// so Dispose can hand the program's own value back.
        /// </summary>
        readonly string programRoot = Util.Root;
        public readonly Manager Manager;
        public readonly MainWindow Window;
        public Start(params Download[] jobs) {
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            // The Manager is built on this root below, so a one-entry components.json naming
            // aria2c.exe as bundled must already exist there.
            File.WriteAllText(Path.Combine(Root, "components.json"), "{\"components\":[{\"name\":\"aria2c.exe\",\"bytes\":1,\"sha256\":\"" + new string('0', 64) + "\",\"bundled\":true}]}");
            // Written before the Manager exists, so the Manager starts from exactly these jobs in
            // this order, or from none when Start is given no arguments.
            Util.Atomic(Path.Combine(Root, "data", "tasks.json"), jobs);
            // Switched before the Manager and window are built, so anything they resolve through
            // Util.Root lands in the temporary folder.
            Util.Root = Root;
            Manager = new Manager(Root);
            Window = new MainWindow(Manager, false);
            Window.Show();
            // Lets the messages queued by Show run, so layout has happened and control visibility
            // is settled before the first assertion.
            Application.DoEvents();
        }
        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// the call fails with NullReferenceException.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window); }
        /// <summary>
        /// Invokes a private method; anything it throws arrives wrapped in
        /// TargetInvocationException, which Sta unwraps.
        /// </summary>
        public void Call(string method, params object[] args) { typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Window, args); }
        /// <summary>
        /// Titles come from the Download in each row's Tag, in grid order, so assertions compare
        /// what the list shows from top to bottom.
        /// </summary>
        public string[] Rows() { return Get<DataGridView>("grid").Rows.Cast<DataGridViewRow>().Select(r => ((Download)r.Tag).Title).ToArray(); }
        /// <summary>
        /// Returns null once the task is gone from the Manager, which the remove test relies on.
        /// </summary>
        public Download Job(string id) { return Manager.Snapshot().FirstOrDefault(j => j.Id == id); }
        public void Dispose() {
            // The window goes first because it was built on the Manager, then the Manager, then
            // Util.Root is restored before the folder is removed.
            Window.Dispose();
            Manager.Dispose();
            Util.Root = programRoot;
            // An IOException from a file still held open is swallowed, so cleanup never turns a
            // passing test into a failure.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Ids differ only in their last character (1, 2, 3), and Added equals order, so a higher order
    /// is a newer task. Tasks with status "已完成" get Progress 100 and 1000 of 1000 bytes; every
    /// other status gets 30 and 300 of 1000.
    /// </summary>
    static Download Fixture(int order, string status, string kind, string title) {
        return new Download { Id = "00000000000000a" + order, Status = status, Kind = kind, Title = title, Url = "http://127.0.0.1:1/" + title, Destination = Path.GetTempPath(), Added = order, Progress = status == "已完成" ? 100 : 30, Transfer = new TransferInfo { Total = 1000, Completed = status == "已完成" ? 1000 : 300 } };
    }
    /// <summary>
    /// Added 1, 2 and 3 respectively; only Failed has Kind "video". These objects are shared by all
    /// tests, and each Start writes them to its own tasks.json.
    /// </summary>
    static readonly Download Done = Fixture(1, "已完成", "file", "done.iso"), Paused = Fixture(2, "已暂停", "file", "paused.zip"), Failed = Fixture(3, "失败", "video", "failed.mp4");

    // WinForms wants a single-threaded apartment, and under Mono its synchronization context posts
    // to the first thread that made one: every test that makes a window or control runs on this
    // one thread.
    static readonly BlockingCollection<Action> uiWork = UiThread();
    /// <summary>
    /// One background thread consumes the queue for the life of the process; being a background
    /// thread it does not keep the test run alive once the tests end.
    /// </summary>
    static BlockingCollection<Action> UiThread() {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
    /// <summary>
    /// Queues body on the UI thread and blocks the caller until it has run. An exception from it,
    /// assertion failures included, is rethrown here with its original stack through
    /// ExceptionDispatchInfo; a TargetInvocationException is replaced by its inner exception, so a
    /// failure inside a reflected call reports the real error.
    /// </summary>
    internal static void Sta(Action body) {
        Exception failure = null;
        using (var done = new ManualResetEventSlim()) {
            // The event is set in finally, so a body that throws still releases the Wait below
            // instead of leaving the test blocked.
            uiWork.Add(() => { try { body(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
            done.Wait();
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure is TargetInvocationException ? failure.InnerException : failure).Throw();
    }

    [Fact]
    public void OpensWithTheTasksOfTasksJsonNewestFirst() {
        Sta(() => {
            using (var start = new Start(Done, Paused, Failed)) {
                // Newest first means highest Added first: Failed (3), Paused (2), Done (1).
                Assert.Equal(new[] { "failed.mp4", "paused.zip", "done.iso" }, start.Rows());
                Assert.True(start.Get<Panel>("mainSurface").Visible);
                Assert.False(start.Get<Label>("empty").Visible);
            }
        });
    }

    [Fact]
    public void FilterButtonsChangeTheRows() {
        Sta(() => {
            using (var start = new Start(Done, Paused, Failed)) {
                var navigation = start.Get<System.Collections.Generic.Dictionary<string, Button>>("navigation");
                // The "complete" button keeps only the task whose status is "已完成".
                navigation["complete"].PerformClick();
                Assert.Equal(new[] { "done.iso" }, start.Rows());
                // Nothing runs, so the running filter shows the empty note instead of the list.
                navigation["active"].PerformClick();
                Assert.Empty(start.Rows());
                Assert.True(start.Get<Label>("empty").Visible);
                navigation["all"].PerformClick();
                Assert.Equal(3, start.Rows().Length);
            }
        });
    }

    [Fact]
    public void PauseResumeAndRemoveActOnTheSelectedTask() {
        Sta(() => {
            using (var start = new Start(Done, Paused, Failed)) {
                // SelectTask takes the task's Id; with the paused task selected, only resume is
                // offered.
                start.Call("SelectTask", Paused.Id);
                Assert.True(start.Get<Button>("resume").Enabled);
                Assert.False(start.Get<Button>("pause").Enabled);
                start.Get<Button>("resume").PerformClick();
                // Resuming a paused task puts it in "等待下载", checked on the Manager rather than on
                // the grid.
                Assert.Equal("等待下载", start.Job(Paused.Id).Status);
                // The refreshed row keeps the selection and now offers pause.
                Assert.True(start.Get<Button>("pause").Enabled);
                start.Get<Button>("pause").PerformClick();
                Assert.Equal("已暂停", start.Job(Paused.Id).Status);
                // Removing applies only to the selected task; the other two remain, still newest
                // first.
                start.Get<Button>("forget").PerformClick();
                Assert.Null(start.Job(Paused.Id));
                Assert.Equal(new[] { "failed.mp4", "done.iso" }, start.Rows());
                Assert.NotNull(start.Job(Done.Id));
            }
        });
    }

    [Fact]
    public void RowButtonWhoseTaskLeavesTheViewLetsTheGridFinishItsClick() {
        Sta(() => {
            using (var start = new Start(Done, Paused, Failed)) {
                // Under the "paused" filter both the failed and the paused task are listed, so
                // resuming the second row takes it out of the view in the middle of the grid's
                // click.
                start.Get<System.Collections.Generic.Dictionary<string, Button>>("navigation")["paused"].PerformClick();
                Assert.Equal(new[] { "failed.mp4", "paused.zip" }, start.Rows());
                // 继续 on the second row, through the grid's own click handling.
                var grid = start.Get<DataGridView>("grid");
                // RowActionBounds turns the display rectangle of column 0 in row 1 into the
                // rectangle of that row's action button; the click lands 5 px inside its top-left
                // corner.
                Rectangle button = (Rectangle)typeof(MainWindow).GetMethod("RowActionBounds", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(start.Window, new object[] { grid.GetCellDisplayRectangle(0, 1, false) });
                // Control's protected OnMouseClick is called through reflection so the grid's own
                // click handling runs as it would for a real mouse click, not just a button's
                // PerformClick.
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, button.X + 5, button.Y + 5, 0) });
                // Runs whatever the click posted, so the status and the shortened list are read
                // after the window has finished reacting.
                Application.DoEvents();
                Assert.Equal("等待下载", start.Job(Paused.Id).Status);
                Assert.Equal(new[] { "failed.mp4" }, start.Rows());
            }
        });
    }

    [Fact]
    public void MiniModeSwitchesSurfacesAndGivesBackTheFullWindow() {
        Sta(() => {
            using (var start = new Start(Done, Paused, Failed)) {
                start.Call("SelectTask", Paused.Id);
                // Taken before entering mini mode so the way back can be compared with the exact
                // full-size bounds.
                var bounds = start.Window.Bounds;
                start.Call("SetMini", true);
                Assert.True(start.Get<Panel>("miniSurface").Visible);
                Assert.False(start.Get<Panel>("mainSurface").Visible);
                Assert.True(start.Window.TopMost);
                // The mini window must be less than half as wide as the full one.
                Assert.True(start.Window.Width < bounds.Width / 2);
                Assert.Equal("paused.zip", start.Get<Label>("miniTitle").Text);
                // The mini surface follows the selected task: paused.zip, whose action is "继续".
                Assert.Equal("继续", start.Get<Button>("miniAction").Text);
                start.Call("SetMini", false);
                Assert.Equal(bounds, start.Window.Bounds);
                Assert.True(start.Get<Panel>("mainSurface").Visible);
                Assert.False(start.Get<Panel>("miniSurface").Visible);
                Assert.False(start.Window.TopMost);
            }
        });
    }

    [Fact]
    public void AfterAnUpdateTheWindowShowsTheDoneNoticeAndEmptiesTheUpdateFolder() {
        Sta(() => {
            // Started with no tasks, since only the update notice matters here.
            using (var start = new Start()) {
                // What setup leaves in data/update after an update: its notice and the installer.
                string update = Path.Combine(start.Root, "data", "update");
                Directory.CreateDirectory(update);
                // done.json names the running version with ok true, as left after a successful
                // update.
                File.WriteAllText(Path.Combine(update, "done.json"), "{\"version\":\"" + Updater.CurrentVersion + "\",\"ok\":true}");
                // 4096 bytes of zeros are enough for an installer file of the current version's
                // name to exist in the folder.
                File.WriteAllBytes(Path.Combine(update, "Ruxget-" + Updater.CurrentVersion + "-Setup.exe"), new byte[4096]);
                // The next start of the window.
                using (var next = new MainWindow(start.Manager, false)) {
                    next.Show(); Application.DoEvents();
                    Assert.Equal("已更新到 " + Updater.CurrentVersion, ((Label)typeof(MainWindow).GetField("status", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(next)).Text);
                }
                // Once that window has shown the notice, data/update holds no files or folders at
                // all, notice and installer both gone.
                Assert.Empty(Directory.GetFileSystemEntries(update));
            }
        });
    }

    // The framed layout (PreparePluginLayout) keeps window.json; its resize handling needs user32,
    // which Mono lacks, so the window is never shown here and the close-time save is called directly.
    [Fact]
    public void WindowSizeIsSavedAndRestoredAtTheNextStart() {
        Sta(() => {
            string root = Path.Combine(Path.GetTempPath(), "ruxget-layout-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "components.json"), "{\"components\":[{\"name\":\"aria2c.exe\",\"bytes\":1,\"sha256\":\"" + new string('0', 64) + "\",\"bundled\":true}]}");
            try {
                var manager = new Manager(root);
                using (var first = new MainWindow(manager, false)) {
                    first.PreparePluginLayout();
                    // 801 by 533 is a size no default is likely to match, so restoring it proves
                    // the saved file was used.
                    first.ClientSize = new System.Drawing.Size(801, 533);
                    // lastNormalClient is set by hand to the same size, since the resize handling
                    // that would keep it current is not run here.
                    typeof(MainWindow).GetField("lastNormalClient", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(first, first.ClientSize);
                    typeof(MainWindow).GetMethod("SaveWindowLayout", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(first, null);
                }
                // Read back with the same Util.Json serializer the program uses, from
                // data/window.json under the root.
                var saved = Util.Json().Deserialize<WindowLayout>(File.ReadAllText(Path.Combine(root, "data", "window.json")));
                Assert.Equal(801, saved.Width);
                using (var next = new MainWindow(manager, false)) {
                    next.PreparePluginLayout();
                    // A fresh window on the same Manager comes back at exactly the saved client
                    // size.
                    Assert.Equal(new System.Drawing.Size(801, 533), next.ClientSize);
                }
                // A layout out of range is passed over for the default size.
                File.WriteAllText(Path.Combine(root, "data", "window.json"), "{\"Width\":50,\"Height\":533,\"Dpi\":96}");
                using (var odd = new MainWindow(manager, false)) {
                    odd.PreparePluginLayout();
                    Assert.NotEqual(50, odd.ClientSize.Width);
                }
                manager.Dispose();
            } finally { Directory.Delete(root, true); }
        });
    }

    // Chrome starts Ruxget.exe with the extension's origin and speaks length-prefixed JSON frames.
    internal static System.Collections.Generic.Dictionary<string, object> Native(string folder, string origin, object request) {
        // The copied Ruxget.exe is run under mono with the origin as its only argument, the way a
        // browser passes it; the path is quoted in case the temp folder has spaces.
        var run = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Ruxget.exe") + "\" " + origin) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var process = Process.Start(run)) {
            byte[] frame = Encoding.UTF8.GetBytes(Util.Json().Serialize(request));
            // The frame starts with a 4-byte length from BitConverter, which is in the machine's
            // own byte order, as native messaging expects, then the UTF-8 JSON.
            process.StandardInput.BaseStream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
            process.StandardInput.BaseStream.Write(frame, 0, frame.Length);
            // Closing stdin ends the input after one message, so the host can answer and exit.
            process.StandardInput.Close();
            // The reply is read with the program's own BrowserBridge.ReadFrame, and the process
            // must then exit with code 0 within 30 s.
            string reply = Encoding.UTF8.GetString(BrowserBridge.ReadFrame(process.StandardOutput.BaseStream));
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
            return Util.Json().Deserialize<System.Collections.Generic.Dictionary<string, object>>(reply);
        }
    }

    [Fact]
    public void NativeMessagingStartAnswersPingOnlyForListedOrigins() {
        string folder = Path.Combine(Path.GetTempPath(), "ruxget-native-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try {
            // The test assembly's MainWindow assembly is copied in under the name the host
            // expects, next to its own native-host.json.
            File.Copy(typeof(MainWindow).Assembly.Location, Path.Combine(folder, "Ruxget.exe"));
            // Chrome extension ids are 32 letters from a to p, so 32 'k' form a valid-looking
            // origin; the refused one below uses 'p'.
            string origin = "chrome-extension://" + new string('k', 32) + "/";
            File.WriteAllText(Path.Combine(folder, "native-host.json"), Util.Json().Serialize(new { name = BrowserBridge.Host, allowed_origins = new[] { origin } }));
            var reply = Native(folder, origin, new { action = "ping" });
            // The listed origin gets ok true and the version string back.
            Assert.Equal(true, reply["ok"]);
            Assert.Equal("0.4.108", reply["version"]);
            var refused = Native(folder, "chrome-extension://" + new string('p', 32) + "/", new { action = "ping" });
            // An origin missing from allowed_origins is answered with ok false, and the process
            // still exits with 0.
            Assert.Equal(false, refused["ok"]);
        } finally { Directory.Delete(folder, true); }
    }
}
}
