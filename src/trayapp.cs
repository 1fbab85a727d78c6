/*
 * Runs a tray-resident range screenshot tool. Main keeps a single instance with a named mutex;
 * later launches only set a named event, which a background thread turns into a Shoot call posted
 * to the UI thread. Shoot captures the whole virtual screen, shows it in the modal SnipForm
 * editor, and Deliver copies the result to the clipboard and, for Save, also writes a PNG. Tool,
 * color and width carry over between shots and persist in settings.txt through Load and Save; the
 * busy flag stops overlapping shots from the hotkey, tray, menu or signal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;

namespace RensaTia
{
    class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Settings folder under the roaming application data folder.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RensaTia"); } }
        public static string OutDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ネコの範囲スクショ"); } }
        const int HOTKEY = 1;
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Captured UI-thread context, so the watcher thread can post Shoot onto the thread that
        /// owns the forms.
        /// </summary>
        readonly SynchronizationContext ui;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly HotkeyWindow hk = new HotkeyWindow();
        readonly ToolStripMenuItem startup = new ToolStripMenuItem("Windowsの起動時に開く");

        /// <summary>
        /// Range is never stored here: Shoot turns it into Box and Load only accepts Box through
        /// Num.
        /// </summary>
        Tool tool = Tool.Box;                      // 前回に使った撮り方を覚える
        Color col = SnipForm.Colors[0];
        int wd = 2;
        Rectangle lastSel;                         // 前回の範囲
        /// <summary>
        /// Guards against re-entry, including handlers that run while DoEvents pumps messages
        /// during the countdown.
        /// </summary>
        bool busy;
        string lastFile;

        public TrayApp(EventWaitHandle shootSignal, bool shootNow)
        {
            Load();
            ui = new WindowsFormsSynchronizationContext();

            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { tray.Icon = SystemIcons.Application; }
            tray.Text = "ネコの範囲スクショ（Ctrl+Alt+S）";
            tray.Visible = true;

            var menu = new ContextMenuStrip();
            menu.Items.Add("✂ 範囲を撮る（Ctrl+Alt+S）", null, delegate { Shoot(0, false); });
            menu.Items.Add("⏱ 3秒後に撮る（メニューを開いたまま撮る）", null, delegate { Shoot(3, false); });
            menu.Items.Add("↺ 前と同じ範囲で撮る", null, delegate { Shoot(0, true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("📁 保存したフォルダを開く", null, delegate { OpenFolder(); });
            startup.Checked = IsStartup();
            // Re-reading the registry after the change makes the check mark show the real state,
            // even if the write failed.
            startup.Click += delegate { SetStartup(!startup.Checked); startup.Checked = IsStartup(); };
            menu.Items.Add(startup);
            menu.Items.Add("♥ ミナトソフトを応援する", null, delegate { Open("https://minatosoft.example/apps/snip/#support"); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終わる", null, delegate { ExitThread(); });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Shoot(0, false); };
            // Only a save leaves lastFile set, so after a copy-only shot clicking the balloon does
            // nothing.
            tray.BalloonTipClicked += delegate { if (lastFile != null) OpenFolder(); };

            hk.OnHotkey = delegate { Shoot(0, false); };
            // If registration fails, the tray click, the menu and the launch signal still take
            // shots.
            if (!Native.RegisterHotKey(hk.Handle, HOTKEY, MOD, VK))
                Balloon("Ctrl+Alt+S はほかのアプリが使っています。トレイのネコを押して撮れます");

            var watch = new Thread(delegate()
            {
                // The event is auto-reset, so each Set from another launch wakes this loop once;
                // the thread is background so it does not keep the process alive.
                while (shootSignal.WaitOne())
                    ui.Post(delegate(object _) { Shoot(0, false); }, null);
            }) { IsBackground = true };
            watch.Start();

            // A missing settings file marks the first run; Save creates it, so this welcome
            // balloon appears only once.
            if (!File.Exists(Path.Combine(Dir, "settings.txt")))
            {
                Save();
                Balloon("ネコの範囲スクショは右下のトレイにいます。Ctrl+Alt+S か、ネコを押すと撮れます");
            }
            // Posted so it runs after Application.Run starts the message loop; a launch without
            // --tray takes a shot at once.
            if (shootNow) ui.Post(delegate(object _) { Shoot(0, false); }, null);
            else ui.Post(delegate(object _) { Native.Trim(); }, null);
        }

        public void Shoot(int delay, bool same)
        {
            if (busy) return;
            busy = true;

            try
            {
                if (delay > 0)
                {
                    // Each second updates the tray tooltip and pumps messages, so an open menu
                    // stays responsive while the countdown runs.
                    for (int i = delay; i > 0; i--)
                    {
                        tray.Text = "ネコの範囲スクショ：あと" + i + "秒で撮ります";
                        Application.DoEvents();
                        Thread.Sleep(1000);
                    }
                    tray.Text = "ネコの範囲スクショ（Ctrl+Alt+S）";
                }

                // The virtual screen spans every monitor and its origin can be negative, while the
                // bitmap is indexed from 0,0.
                Rectangle vs = SystemInformation.VirtualScreen;
                // The window list is taken before the editor window exists.
                List<Rectangle> wins = Native.Windows();
                Done result; Bitmap output;

                using (Bitmap shot = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(shot))
                        g.CopyFromScreen(vs.Location, Point.Empty, vs.Size);

                    // The capture is disposed when this block ends; Output is a separate bitmap
                    // that this method disposes after delivery.
                    using (SnipForm form = new SnipForm(shot, vs, wins, same ? lastSel : Rectangle.Empty))
                    {
                        form.Tool = tool; form.Col = col; form.LineWidth = wd;
                        if (same && lastSel.Width > 0) form.Tool = Tool.Box; // 同じ範囲なら直接調整ができる
                        form.ShowDialog();
                        result = form.Result; output = form.Output;
                        // Only a finished copy or save updates the remembered range, so cancelling
                        // keeps the previous one.
                        if (result != Done.None)
                        {
                            lastSel = form.Selection; lastSel.Offset(vs.Location);
                        }
                        // Tool, color and width are kept even on cancel.
                        tool = form.Tool == Tool.Range ? Tool.Box : form.Tool; col = form.Col; wd = form.LineWidth;
                    }
                }

                // Output is null when the editor was closed without a result.
                if (output != null) using (output) Deliver(result, output);
                Save();
            }
            catch (Exception ex) { Balloon("撮れませんでした：" + ex.Message); }
            finally
            {
                // Cleared in finally so one failed shot does not block all later ones.
                busy = false;
                // 次の撮影まで使わないメモリは渡す
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Native.Trim();
            }
        }

        void Deliver(Done d, Bitmap bmp)
        {
            // Another process can hold the clipboard open, so a failed copy gets one retry after
            // 150 ms, and a second failure is told in the balloon. Saving still goes ahead.
            bool ok = true;
            try { Clipboard.SetImage(bmp); } catch (Exception) { Thread.Sleep(150); try { Clipboard.SetImage(bmp); } catch (Exception) { ok = false; } }
            // The saved path is remembered so the balloon click and OpenFolder can select the
            // file.
            if (d == Done.Save)
            {
                Directory.CreateDirectory(OutDir);
                lastFile = Path.Combine(OutDir, Logic.FileName(DateTime.Now));
                bmp.Save(lastFile, ImageFormat.Png);
                Balloon(ok ? "保存しました（コピーもしました）。ここを押すとフォルダを開きます" : "保存しました（コピーはできませんでした）。ここを押すとフォルダを開きます");
                return;
            }
            lastFile = null;
            Balloon(ok ? "コピーしました。そのまま貼り付けできます" : "コピーできませんでした");
        }

        void Balloon(string t)
        {
            tray.BalloonTipTitle = "ネコの範囲スクショ";
            tray.BalloonTipText = t;
            tray.ShowBalloonTip(2500);
        }

        void OpenFolder()
        {
            Directory.CreateDirectory(OutDir);
            // Selects the last saved file in Explorer when it still exists; otherwise opens the
            // folder.
            if (lastFile != null && File.Exists(lastFile)) Open("explorer.exe", "/select,\"" + lastFile + "\"");
            else Open(OutDir);
        }
        /// <summary>
        /// Failures to start the target are ignored, so a menu click never throws.
        /// </summary>
        static void Open(string f, string a = null) { try { if (a == null) Process.Start(f); else Process.Start(f, a); } catch (Exception) { } }

        // ---- 起動時に開くか ----
        static bool IsStartup()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN))
                return k != null && k.GetValue("RensaTia") != null;
        }
        static void SetStartup(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN))
            {
                // The registered command carries --tray, so a login launch stays in the tray
                // without shooting.
                if (on) k.SetValue("RensaTia", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("RensaTia", false);
            }
        }

        void Load()
        {
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(Dir, "settings.txt")))
                {
                    // Splits at the first '=' only, so the value keeps any later '='.
                    string[] kv = line.Split(new char[] { '=' }, 2);
                    int v;
                    if (kv.Length < 2 || !int.TryParse(kv[1], out v)) continue;
                    // Unknown keys, unparsable numbers and out-of-range values are skipped,
                    // leaving the defaults in place.
                    if (kv[0] == "tool" && v >= (int)Tool.Box && v <= (int)Tool.Num) tool = (Tool)v;
                    else if (kv[0] == "color" && v >= 0 && v < SnipForm.Colors.Length) col = SnipForm.Colors[v];
                    else if (kv[0] == "width" && v >= 1 && v <= 3) wd = v;
                }
            }
            catch (Exception) { }
        }
        void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(Path.Combine(Dir, "settings.txt"), new string[] {
                    "tool=" + (int)tool, "color=" + Array.IndexOf(SnipForm.Colors, col), "width=" + wd });
            }
            catch (Exception) { }
        }

        protected override void ExitThreadCore()
        {
            // The hotkey is unregistered before its window is destroyed, and the icon is hidden
            // and disposed so it does not linger in the tray.
            Native.UnregisterHotKey(hk.Handle, HOTKEY);
            try { hk.DestroyHandle(); } catch (InvalidCastException) { }   // Mono は NativeWindow だけの窓を壊すと投げる
            tray.Visible = false;
            tray.Dispose();
            base.ExitThreadCore();
        }

        [STAThread]
        static void Main(string[] args)
        {
            Native.DpiAware();
            Native.AppId();
            Application.EnableVisualStyles();
            // These two calls must run before any form is created.
            Application.SetCompatibleTextRenderingDefault(false);

            // 画面を見ずに確認する入口（開発用）
            if (args.Length > 1 && args[0] == "--demo") { Demo(args[1]); return; }

            bool created;
            // created is false when another process already owns the mutex name.
            using (Mutex mutex = new Mutex(true, "RensaTia.SingleInstance", out created))
            using (EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, "RensaTia.Shoot"))
            {
                if (!created)
                {
                    // 起動済みなら、撮影のお願いだけ渡して終わる
                    if (!args.Contains("--tray")) signal.Set();
                    return;
                }
                // A launch without --tray shoots right away; with --tray it only sits in the tray.
                Application.Run(new TrayApp(signal, !args.Contains("--tray")));
            }
        }

        // 編集画面に見本を描いて出す（保存も貼り付けもしない・確認用）
        static void Demo(string png)
        {
            // Uses a PNG file as the captured screen with a preset range and sample shapes; the
            // result is never read, so nothing is copied or saved.
            using (Bitmap src = new Bitmap(png))
            using (SnipForm form = new SnipForm(src, new Rectangle(0, 0, src.Width, src.Height), new List<Rectangle>(), new Rectangle(150, 70, 570, 330)))
            {
                form.Shapes.Add(new Shape { Kind = Tool.Box, Start = new Point(210, 140), End = new Point(620, 200), Color = SnipForm.Colors[0], Width = 2 });
                form.Shapes.Add(new Shape { Kind = Tool.Num, Start = new Point(205, 140), Number = 1, Color = SnipForm.Colors[0], Width = 2 });
                form.Shapes.Add(new Shape { Kind = Tool.Arrow, Start = new Point(560, 330), End = new Point(420, 282), Color = SnipForm.Colors[0], Width = 2 });
                form.Shapes.Add(new Shape { Kind = Tool.Mosaic, Start = new Point(470, 335), End = new Point(700, 390), Width = 2 });
                form.Shapes.Add(new Shape { Kind = Tool.Text, Start = new Point(290, 215), Text = "ここで検索", Color = SnipForm.Colors[0], Width = 2 });
                form.Shapes.Add(new Shape { Kind = Tool.Num, Start = new Point(180, 345), Number = 2, Color = SnipForm.Colors[0], Width = 2 });
                form.Tool = Tool.Arrow;
                form.ShowDialog();
            }
        }

        // ---- ホットキー ----
        const uint MOD = 0x0002 /*Ctrl*/ | 0x0001 /*Alt*/ | 0x4000 /*MOD_NOREPEAT*/;
        /// <summary>
        /// Together with MOD this registers Ctrl+Alt+S; MOD_NOREPEAT stops a held combination from
        /// firing repeatedly.
        /// </summary>
        const uint VK = 0x53; /*S*/
    }

    // ホットキーを受け取るための、見えない窓
    class HotkeyWindow : NativeWindow
    {
        public Action OnHotkey;
        /// <summary>
        /// The handle is created in the constructor, so TrayApp can register the hotkey on it right
        /// away.
        /// </summary>
        public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }
        /// <summary>
        /// Hotkey messages sent to this handle run OnHotkey; every message still goes on to the
        /// default processing.
        /// </summary>
        protected override void WndProc(ref Message m) { if (m.Msg == 0x0312 /*WM_HOTKEY*/ && OnHotkey != null) OnHotkey(); base.WndProc(ref m); }
    }
}
