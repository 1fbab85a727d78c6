/*
 * End-to-end xUnit tests of TrayApp. A static constructor points the config and picture folders at
 * a fresh temp folder through XDG variables before any app code runs. Every test runs on the
 * single UI thread from Ui.Run, and Ui.OnForm handles whatever SnipForm opens. The tests cover
 * first-run settings and balloons, starting with and without --tray, the demo, copy and save, the
 * tray countdown, saved settings, and the tray menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RensaTia.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test run, so no earlier settings file or picture leaks in.
        /// </summary>
        static readonly string Home = Path.Combine(Path.GetTempPath(), "rensatia-" + Guid.NewGuid().ToString("N"));
        static string Settings { get { return Path.Combine(Home, "RensaTia", "settings.txt"); } }
        static JobTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home); Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Home); }

        /// <summary>
        /// Passed to TrayApp; one instance for each test object.
        /// </summary>
        readonly EventWaitHandle sig = new EventWaitHandle(false, EventResetMode.AutoReset);
        TrayApp app;
        TrayApp App() { return app = new TrayApp(sig, false); }
        /// <summary>
        /// ExitThread runs on the UI thread; a test that has already quit sets app to null to skip
        /// this.
        /// </summary>
        public void Dispose() { if (app != null) Ui.Run(app.ExitThread); sig.Dispose(); }

        static NotifyIcon Tray(TrayApp a) { return Ui.Field<NotifyIcon>(a, "tray"); }

        static void Main(params string[] args)
        {
            // Main is private, so it is called through reflection.
            typeof(TrayApp).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            // Mono は名前つき Mutex を持ち主のスレッドが終わるまで残すので放す
            if (args.Length == 0 || args[0] != "--demo") using (var m = Mutex.OpenExisting("RensaTia.SingleInstance")) m.ReleaseMutex();
        }

        static void After(int ms, Action a)
        {
            // A WinForms timer ticks on the message loop, so these actions fire while Main or the
            // form is running; stopping first makes each one fire once.
            var t = new System.Windows.Forms.Timer { Interval = ms };
            t.Tick += delegate { t.Stop(); a(); };
            t.Start();
        }

        [Fact]
        public void FirstRunWritesSettingsThenTheHotkeyBalloon() => Ui.Run(delegate
        {
            // With no settings file the app behaves as on first run.
            if (File.Exists(Settings)) File.Delete(Settings);
            App();
            Assert.True(File.Exists(Settings));
            Assert.StartsWith("ネコの範囲スクショは右下", Tray(app).BalloonTipText);
            app.ExitThread();
            // A second start with the settings file already present shows a different balloon.
            Assert.StartsWith("Ctrl+Alt+S はほかのアプリ", Tray(App()).BalloonTipText);
        });

        [Fact]
        public void StartGrabsAtOnceButTrayOnlySits() => Ui.Run(delegate
        {
            bool opened = false;
            // Without arguments the editing form opens at once; closing it and then ending the
            // message loop lets Main return.
            Ui.OnForm(delegate { Main(); }, f => { opened = true; Ui.Press(f, "✕"); After(300, Application.Exit); });
            Assert.True(opened);
            // In tray mode, after 1.5 s no visible SnipForm may exist; Application.Exit then ends
            // Main.
            After(1500, delegate { opened = Application.OpenForms.OfType<SnipForm>().Any(f => f.Visible); Application.Exit(); });
            Main("--tray");
            Assert.False(opened);
        });

        [Fact]
        public void DemoShowsTheSampleMarks() => Ui.Run(delegate
        {
            string png = Path.Combine(Home, "demo.png");
            Directory.CreateDirectory(Home);
            // A blank 800×450 PNG is enough input for the demo.
            using (var b = new Bitmap(800, 450)) b.Save(png);
            SnipForm form = null; int n = 0;
            Ui.OnForm(delegate { Main("--demo", png); }, f => { form = f; n = f.Shapes.Count; Ui.Press(f, "コピー"); });
            Assert.Equal(6, n); Assert.Equal(Tool.Arrow, form.Tool);
        });

        [Fact]
        public void CopyThenSaveTheSameRangeWithBox() => Ui.Run(delegate
        {
            App();
            // No range exists yet, so the arrow-tool drag makes a 50×30 range instead of an arrow.
            Ui.OnForm(delegate { app.Shoot(0, false); }, f => { Ui.Press(f, "矢印"); Ui.Drag(f, new Point(10, 10), new Point(60, 40)); Ui.Press(f, "コピー"); });
            Assert.StartsWith("コピーしました", Tray(app).BalloonTipText);
            Tool same = Tool.Range;
            Ui.OnForm(delegate { app.Shoot(0, true); }, f => { same = f.Tool; Ui.Press(f, "保存"); });
            Assert.Equal(Tool.Box, same);
            string file = Ui.Field<string>(app, "lastFile");
            // Saved under a folder of that name as snip_ plus eight digits, a dash, six digits,
            // and .png.
            Assert.Matches(@"ネコの範囲スクショ/snip_\d{8}-\d{6}\.png$", file);
            // The 50×30 size shows that the second form, opened with true, reused the first form's
            // range.
            using (var b = new Bitmap(file)) Assert.Equal(new Size(50, 30), b.Size);
            Assert.StartsWith("保存しました", Tray(app).BalloonTipText);
        });

        [Fact]
        public void CountdownShowsInTheTray() => Ui.Run(delegate
        {
            App();
            var seen = new List<string>();
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // Samples the tray tooltip every 100 ms while the three-second countdown runs.
                t.Tick += delegate { seen.Add(Tray(app).Text); };
                t.Start();
                Ui.OnForm(delegate { app.Shoot(3, false); }, f => Ui.Press(f, "✕"));
            }
            Assert.Contains("ネコの範囲スクショ：あと1秒で撮ります", seen);
            Assert.Equal("ネコの範囲スクショ（Ctrl+Alt+S）", Tray(app).Text);
        });

        [Fact]
        public void SettingsKeepToolColourAndWidthButNeverRange() => Ui.Run(delegate
        {
            App();
            // The third colour button (index 2) and the thickest width are chosen after Range,
            // then the form is cancelled.
            Ui.OnForm(delegate { app.Shoot(0, false); }, f => { Ui.Press(f, "範囲"); Ui.Press(f, "●", 2); Ui.Press(f, "太"); Ui.Press(f, "✕"); });
            Assert.Equal(new[] { "tool=1", "color=2", "width=3" }, File.ReadAllLines(Settings));
            app.ExitThread();
            // color=9 is past the six colours; the assertion expects the first colour instead.
            File.WriteAllLines(Settings, new[] { "tool=3", "color=9", "width=2" });
            SnipForm form = null;
            Ui.OnForm(delegate { App().Shoot(0, false); }, f => { form = f; Ui.Press(f, "✕"); });
            Assert.Equal(Tool.Pen, form.Tool); Assert.Equal(SnipForm.Colors[0], form.Col); Assert.Equal(2, form.LineWidth);
        });

        [Fact]
        public void MenuTogglesStartupAndQuits() => Ui.Run(delegate
        {
            App();
            var items = Tray(app).ContextMenuStrip.Items.Cast<ToolStripItem>();
            var startup = (ToolStripMenuItem)items.First(i => i.Text == "Windowsの起動時に開く");
            bool was = startup.Checked;
            startup.PerformClick();
            Assert.NotEqual(was, startup.Checked);
            // Two clicks bring the startup setting back to what it was.
            startup.PerformClick();
            Assert.Equal(was, startup.Checked);
            items.First(i => i.Text == "終わる").PerformClick();
            Assert.False(Tray(app).Visible);
            // The app has already quit, so Dispose must not call ExitThread on it.
            app = null;
        });
    }
}
