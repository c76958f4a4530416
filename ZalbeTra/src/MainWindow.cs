/*
 * Builds the main download window as a borderless form that draws its own frame while still using
 * Windows for sizing, maximizing and hit-testing. The DWM helpers colour the caption and border
 * and add a translucent backdrop, and they tolerate systems that lack those entry points. The
 * window procedure, the resize overrides and the creation parameters work together so the client
 * area fills the whole window when resizeFrameEnabled is set. The last normal bounds, client size
 * and maximized flag are tracked in fields, saved to window.json, and read back at the next start
 * in two steps: RestoreWindowSize and then RestoreWindowMode. The rest covers the tray text, close
 * handling and periodic update checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalbeTra
{
  public partial class MainWindow : Form
    {
        /// <summary>
        /// Field order matches the Win32 MARGINS structure passed to DwmExtendFrameIntoClientArea,
        /// so the fields must stay in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GlassMargins
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        /// <summary>
        /// Laid out to match Win32 MINMAXINFO, whose leading reserved POINT is split here into the
        /// two ints Reserved and Size. The later fields land at the same byte offsets, so
        /// marshalling in WM_GETMINMAXINFO reads and writes the right members.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowLimits
        {
            public int Reserved;
            public int Size;
            public Point MaxSize;
            public Point MaxPosition;
            public Point MinTrackSize;
            public Point MaxTrackSize;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr handle, ref GlassMargins margins);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr handle, int message, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Sets DWM immersive dark mode (attribute 20), caption colour (35), caption text colour
        /// (36) and border colour (34); the colours are COLORREF values in 0x00BBGGRR order. The
        /// HRESULTs are ignored, so a system that rejects one attribute still gets the others. Only
        /// a missing dwmapi.dll or entry point is caught, and in that case the frame is left
        /// unchanged.
        /// </summary>
        internal static void ApplyDarkFrame(Form window)
        {
            try
            {
                int dark = 1;
                int caption = 0;
                int text = 0xFFFFFF;
                int border = 0x6F533B;
                DwmSetWindowAttribute(window.Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(window.Handle, 35, ref caption, 4);
                DwmSetWindowAttribute(window.Handle, 36, ref text, 4);
                DwmSetWindowAttribute(window.Handle, 34, ref border, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Prefers the icon embedded as a manifest resource and falls back to the executable's
        /// associated icon. The fallback is used when the resource is absent or unreadable, or when
        /// the Icon constructor rejects its data.
        /// </summary>
        internal static Icon AppIcon()
        {
            try
            {
                using (Stream iconData = typeof(MainWindow).Assembly.GetManifestResourceStream("Ruxget.ico"))
                    if (iconData != null) return new Icon(iconData);
            }
            catch (ArgumentException) { }
            catch (IOException) { }
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        /// <summary>
        /// Light counterpart of ApplyDarkFrame: it switches dark mode off and writes the same three
        /// colour attributes with light values, with the same error handling.
        /// </summary>
        internal static void ApplyLightFrame(Form window)
        {
            try
            {
                int light = 0;
                int caption = 0xE4F0F4;
                int text = 0x20352A;
                int border = 0xC9DCE2;
                DwmSetWindowAttribute(window.Handle, 20, ref light, 4);
                DwmSetWindowAttribute(window.Handle, 35, ref caption, 4);
                DwmSetWindowAttribute(window.Handle, 36, ref text, 4);
                DwmSetWindowAttribute(window.Handle, 34, ref border, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Asks DWM for the transient-window system backdrop (attribute 38, value 3) and stops at
        /// once if that call fails, leaving GlassBackdropEnabled unchanged. Margins of -1 extend
        /// the frame over the whole client area. The caption colour is then reset to the default
        /// (-1) so it does not cover the backdrop. It runs again on WM_DWMCOMPOSITIONCHANGED.
        /// </summary>
        private void ApplyGlassBackdrop()
        {
            try
            {
                int transientBackdrop = 3;
                if (DwmSetWindowAttribute(this.Handle, 38, ref transientBackdrop, 4) != 0) return;

                var margins = new GlassMargins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                GlassBackdropEnabled = DwmExtendFrameIntoClientArea(this.Handle, ref margins) == 0;
                int defaultCaption = -1;
                DwmSetWindowAttribute(this.Handle, 35, ref defaultCaption, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        internal bool GlassBackdropEnabled;
        internal bool NativeOutlineSuppressed;
        /// <summary>
        /// When true, the form has no native caption or border. CreateParams, the size overrides,
        /// WndProc and the layout saver all branch on this flag.
        /// </summary>
        private bool resizeFrameEnabled;
        /// <summary>
        /// Client size from the last time the window was in the normal state. SaveWindowLayout
        /// stores it so that a maximized window saves its normal size.
        /// </summary>
        private Size lastNormalClient;
        /// <summary>
        /// Client size computed by RestoreWindowSize. RestoreWindowMode applies it once more and
        /// then clears it.
        /// </summary>
        private Size restoredClientRequest;
        /// <summary>
        /// Bounds from the last normal state. Restoring from maximize or from the system menu puts
        /// the window back to these bounds.
        /// </summary>
        private Rectangle normalFrame;
        private bool lastNormalMaximized;
        private WindowLayout rememberedLayout;
        /// <summary>
        /// Depth of nested WM_SIZE and WM_WINDOWPOS* messages. Bounds are resynchronised only when
        /// the outermost message finishes and the count returns to zero.
        /// </summary>
        private int sizeMessages;
        private int lastNativeResizeHit;
        private readonly Manager manager;
        private readonly bool preview;
        private readonly DataGridView grid;
        private readonly Label empty, status, detailTitle, detailError;
        private readonly TextBox address, destination;
        private readonly Panel details, mainSurface, miniSurface;
        private readonly Label[] inlineValues;
        private readonly Label segmentHint;
        private readonly Label miniTitle, miniMeta, miniCount, defaultFolder;
        private readonly SegmentMap inlineMap;
        private readonly DownloadProgress miniProgress;
        private readonly Button pause, resume, show, forget, detailToggle, miniAction, miniNext;
        private readonly FlowLayoutPanel selectionTools;
        private readonly TableLayoutPanel detailLocations;
        private bool locationsShown;
        private readonly ContextMenuStrip taskMenu;
        private readonly Panel quickEntry;
        private readonly TextBox quickLink;
        private readonly NotifyIcon tray;
        private readonly ToolTip segmentTip;
        private Rectangle fullBounds;
        /// <summary>
        /// Window state saved before entering mini mode. SaveWindowLayout uses it to store
        /// Maximized while mini.
        /// </summary>
        private FormWindowState fullState;
        private Size fullMinimum;
        private string expandedId;
        private string miniId;
        private bool miniMode;
        private bool hiddenToTray;
        private readonly Dictionary<string, Button> navigation;
        private readonly Dictionary<string, DownloadDetailsWindow> detailWindows;
        private readonly System.Windows.Forms.Timer timer;
        private string filter = "全部文件";
        private bool ticking;
        private bool closeReady;
        private bool closingWindow;
        private bool refreshing;
        private bool batchBusy;
        private bool quitRequested;
        internal static bool SessionEnding;
        private System.Threading.Timer updateTimer;
        private Action<Form> inspectDialog;
        private Control pluginView;
        private Action<string> sendPlugin;
        private bool pluginReady, pluginBusy;
        private string editorToken = "", editorFolder, batchFolder;
        private Dictionary<string, object> editorInput;
        private System.Threading.CancellationTokenSource playlistCancel;
        private PlaylistCatalog playlistCatalog;
        private string playlistSource;
        private DateTime hiddenSince;
        private bool interfaceReleased;
        private bool closeHooked;
        private string interfaceCache;
        private string interfaceLibrary;
        private bool waitingToShow;
        private DateTime waitStarted;
        private DateTime readyAt;
        private System.Windows.Forms.Timer showTimer;
        internal static bool PreviewExtensionHint;
        private readonly HashSet<string> thumbsSent = new HashSet<string>();
        private int thumbsVersion;
        private bool startingInBackground;
        private bool showWhenReady;
        /// <summary>
        /// True when the configured language is "en", or when it is "auto" and the current UI
        /// culture name does not start with "zh". Any other configured value means false.
        /// </summary>
        internal bool English()
        {
            string language = manager.Config.UiLanguage;
            return language == "en" || (language == "auto" && !System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Expects the tray menu to hold the show item at index 0 and the quit item at index 1. It
        /// does nothing when no menu is attached.
        /// </summary>
        internal void UpdateTrayText()
        {
            if (tray.ContextMenuStrip == null) return;
            bool en = English();
            tray.Text = en ? "Ruxget · downloads" : "Ruxget · 下载器";
            tray.ContextMenuStrip.Items[0].Text = en ? "Show Ruxget" : "显示 Ruxget";
            tray.ContextMenuStrip.Items[1].Text = en ? "Quit Ruxget" : "退出 Ruxget";
        }

        /// <summary>
        /// The light frame is applied once the handle exists, because DWM attributes need an HWND.
        /// With the custom frame, border colour -2 (no colour) removes the native outline, and the
        /// flag records whether DWM accepted it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyLightFrame(this);
            if (resizeFrameEnabled)
            {
                int noOutline = -2;
                NativeOutlineSuppressed = DwmSetWindowAttribute(this.Handle, 34, ref noOutline, 4) == 0;
            }
            ApplyGlassBackdrop();
        }

        /// <summary>
        /// With the custom frame, the background is filled with one fixed colour instead of the
        /// normal form background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!resizeFrameEnabled) base.OnPaintBackground(e);
            else e.Graphics.Clear(Color.FromArgb(244, 240, 228));
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Clears WS_BORDER and WS_DLGFRAME, which together make WS_CAPTION, so Windows
                // draws no title bar.
                if (resizeFrameEnabled) parameters.Style &= ~(0x800000 | 0x400000);
                return parameters;
            }
        }

        protected override Size SizeFromClientSize(Size value)
        {
            // With no non-client area the window size equals the client size, so the frame size
            // that base would add is skipped.
            return resizeFrameEnabled ? value : base.SizeFromClientSize(value);
        }

        protected override void SetClientSizeCore(int width, int height)
        {
            if (!resizeFrameEnabled)
            {
                base.SetClientSizeCore(width, height);
                return;
            }
            // The base version would grow the window by frame sizes that no longer exist. Here the
            // bounds are set directly, and the form is told its client size equals its window
            // size.
            SetBoundsCore(Left, Top, width, height, BoundsSpecified.Size);
            UpdateBounds(Left, Top, Width, Height, Width, Height);
        }

        private void UpdateResizeFrame()
        {
            if (!resizeFrameEnabled) return;
            if (Padding != Padding.Empty) Padding = Padding.Empty;
        }

        /// <summary>
        /// While minimized, the Fill-docked plugin view is undocked and keeps its last bounds, so
        /// layout does not shrink it to the tiny minimized client. It is docked to Fill again once
        /// the window is no longer iconic.
        /// </summary>
        private void KeepInterfaceWhileMinimized()
        {
            if (pluginView == null) return;
            if (IsHandleCreated && IsIconic(Handle))
            {
                if (pluginView.Dock == DockStyle.Fill)
                {
                    Rectangle bounds = pluginView.Bounds;
                    pluginView.Dock = DockStyle.None;
                    pluginView.Bounds = bounds;
                }
            }
            else if (pluginView.Dock != DockStyle.Fill)
            {
                pluginView.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// Zeroes each ClientSizeFlags section in the BitVector32 held by FormStateEx and writes
        /// the vector back. It returns false if either piece is missing or any step throws.
        /// </summary>
        internal bool RestoreSizeIsWindowSize()
        {
            try
            {
                if (FormStateEx == null || ClientSizeFlags.Any(f => f == null)) return false;
                var state = (BitVector32)FormStateEx.GetValue(this);
                foreach (var flag in ClientSizeFlags) state[(BitVector32.Section)flag.GetValue(null)] = 0;
                FormStateEx.SetValue(this, state);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // Records normal bounds only when Windows reports the window as neither minimized nor
            // maximized and WinForms agrees it is Normal. This keeps the frame from a move during
            // a state change out of normalFrame.
            if (resizeFrameEnabled && !miniMode && IsHandleCreated && !IsIconic(Handle) && !IsZoomed(Handle) && WindowState == FormWindowState.Normal) normalFrame = Bounds;
        }

        protected override void OnResize(EventArgs e)
        {
            // Runs before base.OnResize so the cleared flags are in effect while WinForms handles
            // the minimize or maximize.
            if (resizeFrameEnabled && IsHandleCreated && (IsIconic(Handle) || IsZoomed(Handle))) RestoreSizeIsWindowSize();
            KeepInterfaceWhileMinimized();
            base.OnResize(e);
            UpdateResizeFrame();
            if (resizeFrameEnabled && !miniMode)
            {
                // Maximized is detected both by IsZoomed and by WindowState, since the two can
                // disagree during a transition. The normal size and bounds are recorded only in
                // the Normal state.
                if ((IsHandleCreated && IsZoomed(Handle)) || WindowState == FormWindowState.Maximized) lastNormalMaximized = true;
                else if (WindowState == FormWindowState.Normal)
                {
                    normalFrame = Bounds;
                    lastNormalClient = ClientSize;
                    lastNormalMaximized = false;
                }
            }
        }

        /// <summary>
        /// Tries window.json and then window.json.bak. A candidate is skipped if it is over 8 KB,
        /// unreadable, or out of range: width 200–20000, height 160–20000, Dpi 48–768. If neither
        /// is accepted, a fresh WindowLayout is used.
        /// </summary>
        private void RestoreWindowSize()
        {
            rememberedLayout = new WindowLayout();
            string path = Path.Combine(manager.DataDirectory, "window.json");
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate) || new FileInfo(candidate).Length > 8192) continue;
                    WindowLayout layout = Util.Json().Deserialize<WindowLayout>(File.ReadAllText(candidate));
                    if (layout != null && layout.Width >= 200 && layout.Width <= 20000 && layout.Height >= 160 && layout.Height <= 20000 && layout.Dpi >= 48 && layout.Dpi <= 768)
                    {
                        rememberedLayout = layout;
                        break;
                    }
                }
                catch { }
            }
            // Rescales the saved size to the current DPI. For example, 1000 wide saved at 96 and
            // shown at 144 gives scale 1.5 and a width of 1500. That width is then capped to the
            // primary working area minus the frame, with a floor of 1 on the cap.
            double scale = rememberedLayout.Dpi > 0 ? CurrentAutoScaleDimensions.Width / rememberedLayout.Dpi : 1d;
            Size area = Screen.PrimaryScreen.WorkingArea.Size;
            Size frame = SizeFromClientSize(Size.Empty);
            ClientSize = new Size(
                Math.Min(Math.Max(1, area.Width - frame.Width), (int)Math.Round(rememberedLayout.Width * scale)),
                Math.Min(Math.Max(1, area.Height - frame.Height), (int)Math.Round(rememberedLayout.Height * scale)));
            // Marks the scaling as already done, so WinForms' auto-scaling does not scale the
            // restored size a second time.
            if (rememberedLayout.Dpi > 0) AutoScaleDimensions = CurrentAutoScaleDimensions;
            lastNormalClient = ClientSize;
            restoredClientRequest = ClientSize;
            lastNormalMaximized = rememberedLayout.Maximized;
        }

        /// <summary>
        /// Must run after RestoreWindowSize. It uses rememberedLayout once and then clears it, so a
        /// later call does nothing. The restored client size is applied again before maximizing or
        /// entering mini mode.
        /// </summary>
        private void RestoreWindowMode()
        {
            WindowLayout layout = rememberedLayout;
            rememberedLayout = null;
            if (layout == null) return;
            if (!restoredClientRequest.IsEmpty)
            {
                ClientSize = restoredClientRequest;
                restoredClientRequest = Size.Empty;
            }
            if (layout.Maximized && WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
            if (layout.Mini) SetMini(true);
        }

        /// <summary>
        /// Saves the last normal client size rather than the current one, so a maximized window
        /// keeps its restored size. In mini mode, Maximized comes from the state saved before mini
        /// mode. A failure is reported in the status line and does not throw.
        /// </summary>
        private void SaveWindowLayout()
        {
            if (!resizeFrameEnabled) return;
            try
            {
                Size client = lastNormalClient.IsEmpty ? ClientSize : lastNormalClient;
                Util.Atomic(Path.Combine(manager.DataDirectory, "window.json"), new WindowLayout
                {
                    Width = client.Width,
                    Height = client.Height,
                    Dpi = (int)Math.Round(CurrentAutoScaleDimensions.Width),
                    Maximized = miniMode ? fullState == FormWindowState.Maximized : lastNormalMaximized,
                    Mini = miniMode
                });
            }
            catch (Exception error)
            {
                status.Text = "窗口大小未能保存：" + Util.SafeError(error.Message);
            }
        }

        /// <summary>
        /// Returns a Win32 hit-test code for the edge band, which is the scaled 6 pixels with a
        /// floor of 6. Corners win over sides. For example, in an 800-wide client, the point (795,
        /// 2) is both right and top, so it returns 14 (top-right).
        /// </summary>
        private int ResizeHit(Point point)
        {
            if (!ClientRectangle.Contains(point)) return 0;
            int edge = Math.Max(6, Ui(6));
            bool left = point.X < edge;
            bool right = point.X >= ClientSize.Width - edge;
            bool top = point.Y < edge;
            bool bottom = point.Y >= ClientSize.Height - edge;
            if (left && top) return 13;
            if (right && top) return 14;
            if (left && bottom) return 16;
            if (right && bottom) return 17;
            if (top) return 12;
            if (bottom) return 15;
            if (left) return 10;
            if (right) return 11;
            return 0;
        }

        protected override void WndProc(ref Message message)
        {
            // Captured before base processing: whether this is an SC_RESTORE system command, and
            // the normal bounds as they were before Windows restores the window.
            bool menuRestore = message.Msg == 0x112 && ((long)message.WParam & 0xFFF0) == 0xF120;
            Rectangle restoredBounds = normalFrame;
            // SC_MAXIMIZE in mini mode leaves mini mode first, so the full layout is maximized.
            if (message.Msg == 0x112 && ((long)message.WParam & 0xFFF0) == 0xF030 && miniMode) SetMini(false);
            // WM_NCCALCSIZE: returning 0 without base processing makes the client area cover the
            // whole window. When maximized, the proposed rectangle is clamped to the monitor's
            // working area, so content does not spill past the screen edge or under the taskbar.
            if (message.Msg == 0x83 && resizeFrameEnabled)
            {
                if (IsZoomed(message.HWnd))
                {
                    var proposed = Rectangle.FromLTRB(
                        Marshal.ReadInt32(message.LParam, 0),
                        Marshal.ReadInt32(message.LParam, 4),
                        Marshal.ReadInt32(message.LParam, 8),
                        Marshal.ReadInt32(message.LParam, 12));
                    Screen screen = proposed.Width > 0 && proposed.Height > 0 ? Screen.FromRectangle(proposed) : Screen.FromHandle(message.HWnd);
                    Rectangle area = screen.WorkingArea;
                    Marshal.WriteInt32(message.LParam, 0, area.Left);
                    Marshal.WriteInt32(message.LParam, 4, area.Top);
                    Marshal.WriteInt32(message.LParam, 8, area.Right);
                    Marshal.WriteInt32(message.LParam, 12, area.Bottom);
                }
                message.Result = IntPtr.Zero;
                return;
            }
            // Counts WM_SIZE, WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED. The finally block
            // decrements the count even if base throws, so nested messages never leave it above
            // zero.
            bool reflow = message.Msg == 0x0005 || message.Msg == 0x46 || message.Msg == 0x47;
            if (reflow) sizeMessages++;
            try { base.WndProc(ref message); }
            finally
            {
                if (reflow && --sizeMessages == 0 && resizeFrameEnabled && IsHandleCreated && !IsIconic(Handle))
                {
                    // Resyncs WinForms' cached bounds with the window, and lays out again if the
                    // fill-docked plugin view no longer matches the client size.
                    UpdateBounds();
                    if (pluginView != null && pluginView.Dock == DockStyle.Fill && pluginView.Size != ClientSize) PerformLayout();
                }
            }
            // After Windows finishes SC_RESTORE, the bounds captured beforehand are applied again.
            if (menuRestore && resizeFrameEnabled && !miniMode && WindowState == FormWindowState.Normal && !restoredBounds.IsEmpty) Bounds = restoredBounds;
            // WM_GETMINMAXINFO: the maximized position is relative to the monitor origin, and the
            // maximized size is the working area, so a maximized window leaves the taskbar
            // visible.
            if (message.Msg == 0x24 && resizeFrameEnabled)
            {
                var limits = (WindowLimits)Marshal.PtrToStructure(message.LParam, typeof(WindowLimits));
                Screen screen = Screen.FromHandle(message.HWnd);
                Rectangle monitor = screen.Bounds;
                Rectangle area = screen.WorkingArea;
                limits.MaxPosition = new Point(area.Left - monitor.Left, area.Top - monitor.Top);
                limits.MaxSize = new Point(area.Width, area.Height);
                Marshal.StructureToPtr(limits, message.LParam, false);
                message.Result = IntPtr.Zero;
            }
            if (message.Msg == 0x031E) ApplyGlassBackdrop();
            // WM_NCHITTEST: only results of HTCLIENT (1) in the Normal state are changed to edge
            // codes. The coordinates are signed 16-bit values, so 0xFFF6 in the low word gives x =
            // -10 on a monitor to the left of the primary one.
            if (message.Msg == 0x84 && message.Result == new IntPtr(1) && resizeFrameEnabled && WindowState == FormWindowState.Normal)
            {
                long coordinates = message.LParam.ToInt64();
                int x = unchecked((short)(coordinates & 0xFFFF));
                int y = unchecked((short)((coordinates >> 16) & 0xFFFF));
                int hit = ResizeHit(PointToClient(new Point(x, y)));
                if (hit != 0) message.Result = new IntPtr(hit);
            }
        }

        /// <summary>
        /// Accepts only the edge codes 10–17 in the Normal state. It packs the cursor's screen
        /// position and posts WM_NCLBUTTONDOWN with the hit code after releasing capture, so
        /// Windows runs its own sizing loop. In preview the code is recorded and nothing is posted.
        /// </summary>
        private void BeginNativeResize(int hit)
        {
            if (!resizeFrameEnabled || WindowState != FormWindowState.Normal || hit < 10 || hit > 17) return;
            lastNativeResizeHit = hit;
            if (preview) return;
            Point cursor = Cursor.Position;
            long lParam = ((long)(cursor.Y & 0xFFFF) << 16) | (uint)(cursor.X & 0xFFFF);
            ReleaseCapture();
            PostMessage(Handle, 0xA1, new IntPtr(hit), new IntPtr(lParam));
        }

        /// <summary>
        /// normalFrame is read before WindowState changes, because the resize handlers fired by the
        /// state change can overwrite it.
        /// </summary>
        private void RestoreNormalWindow()
        {
            Rectangle restored = normalFrame;
            WindowState = FormWindowState.Normal;
            if (!restored.IsEmpty) Bounds = restored;
        }

        private void ToggleMaximize()
        {
            if (miniMode) SetMini(false);
            if (WindowState == FormWindowState.Maximized) RestoreNormalWindow();
            else
            {
                // The current bounds are recorded first so RestoreNormalWindow can return to them.
                normalFrame = Bounds;
                WindowState = FormWindowState.Maximized;
            }
        }

        public void Quit()
        {
            // The flag is set before Close is called.
            quitRequested = true;
            Close();
        }

        /// <summary>
        /// "quit" closes at once. "tray", or a plugin view that is not ready yet, hides to the
        /// tray. Otherwise the plugin view is asked to confirm, with the number of jobs in any of
        /// the five active statuses.
        /// </summary>
        internal void CloseRequested()
        {
            string action = manager.Config.CloseAction;
            if (action == "quit") { Quit(); return; }
            if (action == "tray" || !pluginReady) { HideToTray(); return; }
            // Closing may have been triggered from the taskbar while the window was hidden.
            // Restore it before asking, otherwise the prompt belongs to an invisible window.
            if (!Visible || WindowState == FormWindowState.Minimized) RestoreFromTray();
            int active = manager.Snapshot().Count(j => j.Status == "下载中" || j.Status == "等待下载" || j.Status == "准备组件" || j.Status == "等待节点" || j.Status == "排队中");
            PluginSend(new { type = "closeAsk", active });
        }

        private void StartUpdateChecks()
        {
            // Checks run only for a preview, or when Util.Root resolves to the default install
            // root, compared ignoring case and trailing backslashes.
            if (!preview && !string.Equals(System.IO.Path.GetFullPath(Util.Root).TrimEnd('\\'), System.IO.Path.GetFullPath(Installation.DefaultRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            // The first check runs after 90 seconds and then every 6 hours. Exceptions are
            // swallowed so a failed check cannot end the timer thread.
            updateTimer = new System.Threading.Timer(_ => { try { Updater.Check(manager.DataDirectory, manager.Config.AutoUpdate, manager.ProxyUrl, false); } catch { } }, null, 90000, 21600000);
        }
    }
}
