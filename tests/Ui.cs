using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RensaTia.Tests
{
    // 人の操作の代わり。Mono の WinForms は一つのスレッドで動かす
    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Ui()
        {
            // A background thread, so it does not keep the test process alive.
            var t = new Thread(delegate() { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA); t.Start();
        }
        public static void Run(Action a)
        {
            ExceptionDispatchInfo err = null;
            using (var done = new ManualResetEventSlim())
            {
                // done is always set, even when the action throws, so Wait cannot hang on a
                // failure.
                work.Add(delegate { try { a(); } catch (Exception e) { err = ExceptionDispatchInfo.Capture(e); } done.Set(); });
                done.Wait();
            }
            if (err != null) err.Throw();
        }

        /// <summary>
        /// Invoking the base virtual method dispatches to the override, such as
        /// SnipForm.OnMouseDown.
        /// </summary>
        public static void Call(Control c, string on, EventArgs e) { typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }); }
        static MouseEventArgs At(Point p) { return new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0); }
        /// <summary>
        /// The first point is the press, any others are moves, and the last is the release; one
        /// point makes a click.
        /// </summary>
        public static void Drag(Control f, params Point[] ps)
        {
            Call(f, "OnMouseDown", At(ps[0]));
            foreach (Point p in ps.Skip(1)) Call(f, "OnMouseMove", At(p));
            Call(f, "OnMouseUp", At(ps.Last()));
        }
        public static ToolStrip Bar(Form f) { return f.Controls.OfType<ToolStrip>().Single(); }
        /// <summary>
        /// nth picks among buttons with the same text, such as the six colour buttons.
        /// </summary>
        public static void Press(Form f, string text, int nth = 0) { Bar(f).Items.Cast<ToolStripItem>().Where(i => i.Text == text).ElementAt(nth).PerformClick(); }
        public static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        // run の中で編集画面が開いたら act で触る（act は画面を閉じる）
        public static void OnForm(Action run, Action<SnipForm> act)
        {
            Exception err = null;
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                t.Tick += delegate
                {
                    // Ticks arrive only while run is pumping messages, so run must show the form
                    // through a message loop.
                    var f = Application.OpenForms.OfType<SnipForm>().FirstOrDefault(x => x.Visible);
                    if (f == null) return;
                    t.Stop();
                    // On failure the form is closed so run can return; the error is rethrown
                    // afterwards.
                    try { act(f); } catch (Exception e) { err = e; f.Close(); }
                };
                t.Start(); run();
            }
            if (err != null) throw err;
        }
    }
}
