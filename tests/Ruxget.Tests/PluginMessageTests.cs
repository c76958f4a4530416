/*
 * Drives MainWindow's plugin message handlers through reflection, with no browser. Each test
 * builds a Page on a fresh temporary root with its own Manager and window, posts JSON to private
 * handlers and reads back what the window sent. Page swaps the private sendPlugin delegate so
 * outgoing JSON lands in Sent, and Post pumps the Windows Forms queue so async handler work
 * finishes before the asserts run. Other tests call AcceptAdd and BrowserStatus directly, load a
 * view library that fails, and run the native host against files on disk. Each window test runs
 * inside MainWindowTests.Sta.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalbeTra.Tests {
/// <summary>
/// Scenarios are run by hand on a Page so that each test owns its root directory, its manager and
/// its window.
/// </summary>
public class PluginMessageTests {
    // A window on a temporary root whose page messages are captured instead of sent to a view.
    sealed class Page : IDisposable {
        /// <summary>
        /// A new GUID per Page keeps task lists and moved files apart between tests.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ruxget-plugin-" + Guid.NewGuid().ToString("N"));
        public readonly Manager Manager;
        public readonly MainWindow Window;
        /// <summary>
        /// Filled by the sendPlugin delegate set in the constructor, in send order, so Last can
        /// find the newest message of a type.
        /// </summary>
        public readonly List<IDictionary<string, object>> Sent = new List<IDictionary<string, object>>();
        public Page(params Download[] tasks) {
            // Async continuations in the window are posted through this context, so they run only
            // when Post's Application.DoEvents pumps the queue.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The manager reads its component list and tasks.json; these tests never start a download.
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            // The tasks passed in become the manager's saved list; with none, the serialized empty
            // array gives an empty queue.
            File.WriteAllText(Path.Combine(Root, "data", "tasks.json"), Util.Json().Serialize(tasks));
            File.WriteAllText(Path.Combine(Root, "components.json"), "{\"components\":[{\"name\":\"aria2c.exe\",\"bytes\":1,\"sha256\":\"" + new string('0', 64) + "\",\"bundled\":true}]}");
            Manager = new Manager(Root);
            Window = new MainWindow(Manager, false);
            // Setting pluginReady lets the window send to the page at once, without the page's
            // ready handshake.
            Set("pluginReady", true);
            // Each outgoing JSON string is parsed back into a dictionary, so tests read fields by
            // name with Util.Str.
            Set("sendPlugin", new Action<string>(json => Sent.Add(Util.Json().Deserialize<Dictionary<string, object>>(json))));
        }
        /// <summary>
        /// Both fields are private instance fields, so reflection with NonPublic is the only way to
        /// set them from here.
        /// </summary>
        void Set(string name, object value) { typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Window, value); }
        // Sends one page message and pumps the UI queue until the handler's async work is done.
        public void Post(string handler, object message, Func<bool> done = null) {
            // The message is serialized first because the handlers take the raw JSON string, the
            // same as the view delivers it.
            typeof(MainWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Window, new object[] { Util.Json().Serialize(message) });
            var clock = Stopwatch.StartNew();
            // With no done check, the loop waits until pluginBusy turns false; otherwise it waits
            // for done. Either way it stops after 10 seconds without failing, so a stuck handler
            // shows up only in the asserts that follow.
            while (clock.Elapsed < TimeSpan.FromSeconds(10) && !(done == null ? !Busy : done())) { Application.DoEvents(); Thread.Sleep(10); }
        }
        bool Busy { get { return (bool)typeof(MainWindow).GetField("pluginBusy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window); } }
        /// <summary>
        /// Searches from the end, so repeated messages of one type give the newest; null when none
        /// matches.
        /// </summary>
        public IDictionary<string, object> Last(string key, string value) { return Sent.LastOrDefault(m => Util.Str(m, key) == value); }
        public string Notice() { var n = Last("type", "notice"); return n == null ? null : Util.Str(n, "text"); }
        /// <summary>
        /// Reads the manager's current snapshot, so a forgotten task gives null.
        /// </summary>
        public Download Job(string id) { return Manager.Snapshot().FirstOrDefault(j => j.Id == id); }
        public void Dispose() {
            // The window goes first because it was built on top of the manager.
            Window.Dispose(); Manager.Dispose();
            // Only an IOException is swallowed, so a file still in use leaves the temporary root
            // behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    // Nothing listens on port 1, so the tasks stay on this machine.
    const string Link = "http://127.0.0.1:1/file.bin";

    /// <summary>
    /// Covers the ready push and the add command's token check; the later half checks that a late
    /// probe result does not overwrite a newer editor's status.
    /// </summary>
    [Fact]
    public void ReadyPushesRowsAndAddNeedsTheEditorsToken() {
        MainWindowTests.Sta(() => { using (var page = new Page()) {
            string first = page.Manager.Add(Link, page.Root, false).Id;
            page.Post("HandlePluginMessage", new { command = "ready" });
            // The rows array arrives as an ArrayList after deserialization, as the cast requires.
            var rows = (System.Collections.ArrayList)page.Last("type", "state")["rows"];
            Assert.Equal(first, Util.Str((IDictionary<string, object>)rows[0], "Id"));

            page.Post("HandlePluginMessage", new { command = "new", url = Link + "?2" });
            // Opening the editor issues the token that the add command must send back.
            string token = Util.Str((IDictionary<string, object>)page.Last("type", "editor")["editor"], "token");
            page.Post("HandlePluginMessage", new { command = "add", token = "stale", kind = "file", url = Link + "?2", height = 1080, categorize = false });
            Assert.Equal("这个确认窗口已过期，请重新添加", page.Notice());
            // The stale-token add changed nothing: the queue still holds only the first task.
            Assert.Single(page.Manager.Snapshot());
            page.Post("HandlePluginMessage", new { command = "add", token = token, kind = "file", url = Link + "?2", height = 1080, categorize = false });
            Assert.Equal("已添加到下载队列", page.Notice());
            Assert.Contains(page.Manager.Snapshot(), j => j.Url == Link + "?2");
            // A probe of a picked file (the machine's yt-dlp reading a local list) that ends after
            // another editor opened leaves that editor's status alone.
            string tool = Path.Combine(page.Root, "bin", "yt-dlp.exe"), list = Path.Combine(page.Root, "list.m3u8"), program = Util.Root;
            // The yt-dlp found on this machine is copied into the root's bin folder, where the
            // component list below will name it.
            Directory.CreateDirectory(Path.GetDirectoryName(tool)); File.Copy(MediaTests.Which("yt-dlp"), tool);
            // The component list is rewritten with the copy's real length and hash, so the entry
            // describes the file that is really there.
            File.WriteAllText(Path.Combine(page.Root, "components.json"), "{\"components\":[{\"name\":\"yt-dlp.exe\",\"bytes\":" + new FileInfo(tool).Length + ",\"sha256\":\"" + ComponentStore.Hash(tool) + "\",\"bundled\":true}]}");
            File.WriteAllText(list, "#EXTM3U\n#EXT-X-TARGETDURATION:1\n#EXTINF:1,\nseg0.ts\n#EXT-X-ENDLIST\n");
            Util.Root = page.Root;
            page.Post("HandlePluginMessage", new { command = "new", url = Link + "?3" });
            token = Util.Str((IDictionary<string, object>)page.Last("type", "editor")["editor"], "token");
            // A done check of () => true makes Post return right after the call, so the probe is
            // still running while the next editor opens.
            page.Post("PluginMessage", new { action = "editor.picked", token = token, path = list }, () => true);
            var clock = Stopwatch.StartNew();
            // Here the done check is just the clock, so the queue is pumped for about three
            // seconds, which gives the earlier probe time to finish and report.
            page.Post("HandlePluginMessage", new { command = "new", url = Link + "?4" }, () => clock.ElapsedMilliseconds > 3000);
            Util.Root = program;
            // The newest editor status is still checking, so nothing the earlier probe sent later
            // replaced it.
            Assert.Equal("checking", Util.Str(page.Last("type", "editor.status"), "state"));
        } });
    }

    [Fact]
    public void TaskCommandsActOnTheNamedTasks() {
        MainWindowTests.Sta(() => { using (var page = new Page()) {
            // Two tasks, so each command can be shown to touch only the id it names.
            string a = page.Manager.Add(Link + "?a", page.Root, false).Id, b = page.Manager.Add(Link + "?b", page.Root, false).Id;
            page.Post("HandlePluginMessage", new { command = "pause", ids = new[] { a } });
            Assert.Equal("已暂停", page.Job(a).Status);
            Assert.NotEqual("已暂停", page.Job(b).Status);
            // Forget must say whether files go too.
            page.Post("HandlePluginMessage", new { command = "forget", ids = new[] { a } });
            // With no deleteFiles field, forget only sends a notice and the task stays.
            Assert.Equal("请先确认是否删除文件", page.Notice());
            Assert.NotNull(page.Job(a));
            page.Post("HandlePluginMessage", new { command = "forget", ids = new[] { a }, deleteFiles = false });
            Assert.Null(page.Job(a));
            Assert.Equal("已删除任务，文件已保留", page.Notice());
            // The PluginMessage path is waited on by polling the task's status, since pluginBusy
            // may not cover it.
            page.Post("PluginMessage", new { action = "job.pause", id = b }, () => page.Job(b).Status == "已暂停");
            Assert.Equal("已暂停", page.Job(b).Status);
        } });
    }

    [Fact]
    public void SettingsWithABadProxyAreNotApplied() {
        MainWindowTests.Sta(() => { using (var page = new Page()) {
            int before = page.Manager.Config.MaxConcurrent;
            // MaxConcurrent and Theme are valid, but the ftp proxy rejects the whole bundle, so
            // none of the fields are saved.
            page.Post("HandlePluginMessage", new { command = "settingsSave", config = new { MaxConcurrent = before + 4, Proxy = "ftp://127.0.0.1:21", Theme = "dark" } });
            Assert.StartsWith("代理地址无效", page.Notice());
            Assert.Equal(before, page.Manager.Config.MaxConcurrent);
            // Proxy keeps its empty default, which shows the bad value was not stored even in
            // part.
            Assert.Equal("", page.Manager.Config.Proxy);
        } });
    }

    static Download Finished(string folder, string name, int order) {
        // The id is 15 fixed characters plus the order, so order 2 gives "00000000000000f2"; Added
        // = order keeps the tasks in the order given.
        return new Download { Id = "00000000000000f" + order, Title = name, Kind = "file", Status = "已完成", Progress = 100, Url = Link + "/" + name, Destination = folder, File = Path.Combine(folder, name), Added = order };
    }

    [Fact]
    public void PageActionsActOnTheTaskTheyName() {
        // Kept outside the Page root, so the relocate has to move the file from another folder
        // into the page's own tree.
        string folder = Path.Combine(Path.GetTempPath(), "ruxget-done-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.bin"), "a"); File.WriteAllText(Path.Combine(folder, "b.bin"), "b");
        // Only a.bin and b.bin were written, so the third task points at a file that does not
        // exist.
        MainWindowTests.Sta(() => { using (var page = new Page(Finished(folder, "a.bin", 1), Finished(folder, "b.bin", 2), Finished(folder, "gone.bin", 3))) {
            // The hidden grid's selection is another task than the one the page names.
            typeof(MainWindow).GetMethod("SelectTask", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page.Window, new object[] { "00000000000000f1" });
            string moved = Path.Combine(page.Root, "moved");
            page.Post("PluginMessage", new { action = "job.relocate", id = "00000000000000f2", destination = moved });
            Assert.True(File.Exists(Path.Combine(moved, "b.bin")));
            // a.bin stays where it was, so only the named task was moved.
            Assert.True(File.Exists(Path.Combine(folder, "a.bin")));
            // The task's recorded File follows the move.
            Assert.Equal(Path.Combine(moved, "b.bin"), page.Job("00000000000000f2").File);
            // The task menu offers open for a finished task whose file is there.
            page.Post("PluginMessage", new { action = "job.actions", id = "00000000000000f2" });
            Assert.True(Util.Bool(page.Last("type", "job.actions"), "open"));
            // The finished-task prompt's choice opens the file, which is gone here.
            page.Post("PluginMessage", new { action = "completion.action", id = "00000000000000f3", choice = "open" });
            Assert.Equal("文件已不存在，可能已被移动或删除", page.Notice());
        } });
        // Deleted after Sta returns, once the page has been disposed.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AnEngineThatFailsAfterTheViewIsBuiltShowsTheFailure() {
        MainWindowTests.Sta(() => { using (var page = new Page()) {
            // A view library whose browser engine fails a moment after Initialize has begun (under
            // another file name, as an assembly named MilaLor is loaded already).
            string library = Path.Combine(page.Root, "FailingView.dll");
            // The library is compiled at run time with the same namespace, type, events and
            // methods the window loads; Initialize waits 100 ms, then throws, so the failure comes
            // after the load call has returned.
            var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll" }, library),
                "namespace MilaLor { public class PluginView : System.Windows.Forms.Control { public event System.Action<string> Message, FileDropped; public void Send(string json) { }" +
                " public async System.Threading.Tasks.Task Initialize(string cache) { await System.Threading.Tasks.Task.Delay(100); throw new System.Exception(\"engine failed\"); } } }");
            Assert.False(built.Errors.HasErrors);
            // Reading Handle creates the window handle before the view is built; the assert also
            // checks that a handle was made.
            Assert.NotEqual(IntPtr.Zero, page.Window.Handle);
            // The load call returns without error; the failure only appears later, on the UI
            // queue.
            page.Window.InitializePlugin(Path.Combine(page.Root, "cache"), library).GetAwaiter().GetResult();
            Label failure = null;
            var clock = Stopwatch.StartNew();
            // Pumps for up to 10 seconds until a Label whose text starts with the failure prefix
            // is added to the window.
            while (clock.Elapsed < TimeSpan.FromSeconds(10) && (failure = page.Window.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("下载界面未能启动"))) == null) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.NotNull(failure);
            // The label's text ends with the exception's message.
            Assert.EndsWith("engine failed", failure.Text);
        } });
    }

    [Fact]
    public void BrowserAddsQuietLinksAndReportsStatus() {
        MainWindowTests.Sta(() => { using (var page = new Page()) {
            // A link that is not quiet goes to the confirm dialog instead.
            Assert.Null(page.Window.AcceptAdd(new Dictionary<string, object> { { "action", "add" }, { "url", Link }, { "kind", "file" } }));
            Assert.Empty(page.Manager.Snapshot());
            // The reply is serialized and parsed again so its fields can be read as a dictionary
            // whatever type AcceptAdd returns; quiet is passed as the string "true".
            var reply = Util.Json().Deserialize<Dictionary<string, object>>(Util.Json().Serialize(page.Window.AcceptAdd(new Dictionary<string, object> { { "action", "add" }, { "url", Link }, { "kind", "file" }, { "quiet", "true" } })));
            Assert.Equal(true, reply["ok"]);
            Assert.Equal("added", reply["stage"]);
            string id = Util.Str(reply, "id");
            Assert.Equal(Link, page.Job(id).Url);
            // Status with an empty request lists the running state and the queued jobs, the new
            // one among them as active.
            var status = Util.Json().Deserialize<Dictionary<string, object>>(Util.Json().Serialize(page.Window.BrowserStatus(new Dictionary<string, object>())));
            Assert.Equal(true, status["running"]);
            Assert.Contains(((System.Collections.ArrayList)status["jobs"]).Cast<IDictionary<string, object>>(), j => Util.Str(j, "id") == id && Util.Str(j, "state") == "active");
        } });
    }

    [Fact]
    public void NativeHostAnswersFromDiskWithoutTheProgram() {
        string folder = Path.Combine(Path.GetTempPath(), "ruxget-native-" + Guid.NewGuid().ToString("N")), origin = "chrome-extension://" + new string('a', 32) + "/";
        try {
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            // A copy of the assembly that defines Manager is placed as Ruxget.exe in the folder,
            // next to the task list.
            File.Copy(typeof(Manager).Assembly.Location, Path.Combine(folder, "Ruxget.exe"));
            File.WriteAllText(Path.Combine(folder, "native-host.json"), Util.Json().Serialize(new { allowed_origins = new[] { origin } }));
            File.WriteAllText(Path.Combine(folder, "data", "tasks.json"), Util.Json().Serialize(new[] {
                new Download { Id = "0123456789abcdef", Title = "running", Status = "下载中", Progress = 40, Url = Link },
                new Download { Id = "fedcba9876543210", Title = "done", Status = "已完成", Progress = 100, Url = Link }
            }));
            // Asking for one id returns only that job, and running is false here because the
            // program was never started.
            var status = MainWindowTests.Native(folder, origin, new { action = "status", ids = new[] { "fedcba9876543210" } });
            Assert.Equal(false, status["running"]);
            var jobs = ((System.Collections.ArrayList)status["jobs"]).Cast<IDictionary<string, object>>().ToArray();
            Assert.Equal("done", Util.Str(jobs.Single(), "state"));
            // Open on the task that is still downloading fails with an error message instead of
            // opening anything.
            var open = MainWindowTests.Native(folder, origin, new { action = "open", id = "0123456789abcdef" });
            Assert.Equal(false, open["ok"]);
            Assert.Equal("文件还没下载完成", open["error"]);
        } finally { Directory.Delete(folder, true); }
    }
}
}
