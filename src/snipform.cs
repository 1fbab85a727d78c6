/*
 * A borderless, topmost form laid over a screenshot lets the user choose a range and annotate it,
 * then hands back the cropped, annotated image. All rectangles are in picture coordinates: the
 * screen offset is removed in the constructor and everything is clamped to the bitmap. A
 * left-button press either starts a range change (mode) or a new shape (cur); moves update
 * whichever one is active, and release finalises it. Draw serves both OnPaint, clipped to the
 * range, and Finish, which shifts the shapes into the output bitmap so that both show the same
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RensaTia
{
    // 編集画面：画面全体の写しの上で、範囲を決めて書き込む
    class SnipForm : Form
    {
        /// <summary>
        /// The toolbar gets one colour button per entry, in this order; entry 0 is the starting
        /// colour.
        /// </summary>
        public static Color[] Colors = { Color.FromArgb(229, 57, 53), Color.FromArgb(251, 140, 0), Color.FromArgb(253, 216, 53),
                                         Color.FromArgb(67, 160, 71), Color.FromArgb(30, 136, 229), Color.FromArgb(33, 33, 33) };
        public Tool Tool = Tool.Box;
        public Color Col = Colors[0];
        /// <summary>
        /// Set to 1–3 by the width buttons; Draw scales it differently for each kind of shape.
        /// </summary>
        public int LineWidth = 2;
        public List<Shape> Shapes = new List<Shape>();
        public Rectangle Selection;                // 絵の座標
        /// <summary>
        /// Set only by Finish; Output stays null unless the result is Copy or Save.
        /// </summary>
        public Done Result;
        public Bitmap Output;

        readonly Bitmap shot;
        readonly Rectangle all;
        readonly List<Rectangle> wins = new List<Rectangle>();
        readonly ToolStrip bar = new ToolStrip { Dock = DockStyle.None, GripStyle = ToolStripGripStyle.Hidden, AutoSize = true };
        /// <summary>
        /// null when no range drag is active, "new" for a rubber-band drag, otherwise "move" or the
        /// handle name returned by Logic.Hit.
        /// </summary>
        string mode;                               // 範囲をどう動かしているか
        /// <summary>
        /// The press point and the range at press time; Drag always works from these, so offsets
        /// don't pile up over several moves.
        /// </summary>
        Point down; Rectangle was;
        Shape cur;                                 // 書いている途中のもの
        /// <summary>
        /// Non-null only while text is being typed; its Tag holds the pending text shape.
        /// </summary>
        TextBox box;

        public SnipForm(Bitmap shot, Rectangle screen, List<Rectangle> wins, Rectangle sel)
        {
            this.shot = shot;
            // The bitmap bounds, used to clamp every rectangle.
            all = new Rectangle(Point.Empty, shot.Size);
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = screen;
            TopMost = true; ShowInTaskbar = false; DoubleBuffered = true; Cursor = Cursors.Cross;
            // 窓と前の範囲は、画面の座標から絵の座標へ
            foreach (Rectangle w in wins) { Rectangle r = w; r.Offset(-screen.X, -screen.Y); this.wins.Add(r); }
            sel.Offset(-screen.X, -screen.Y);
            // Logic.Rect also clamps, so a previous range that reached off this screen is cut back
            // to the picture.
            Selection = Logic.Rect(sel.Location, new Point(sel.Right, sel.Bottom), all);

            Add("範囲", Tool.Range, delegate { Tool = Tool.Range; });
            string[] names = { "囲み", "矢印", "ペン", "マーカー", "文字", "モザイク", "番号" };
            // Relies on the seven tools after Box following in the same order as names; t is
            // declared inside the loop, so each delegate keeps its own tool.
            for (int i = 0; i < names.Length; i++) { Tool t = Tool.Box + i; Add(names[i], t, delegate { Tool = t; }); }
            bar.Items.Add(new ToolStripSeparator());
            foreach (Color c in Colors) Add("●", c, delegate { Col = c; }).ForeColor = c;
            // One character of the three-character string per width; n is copied so each button
            // sets its own width, and the int tag lets Sync mark it.
            for (int w = 1; w <= 3; w++) { int n = w; Add("細中太".Substring(w - 1, 1), w, delegate { LineWidth = n; }); }
            bar.Items.Add(new ToolStripSeparator());
            // A null tag means Sync never marks these action buttons as checked.
            Add("↶ 戻す", null, Undo);
            Add("コピー", null, delegate { Finish(Done.Copy); });
            Add("保存", null, delegate { Finish(Done.Save); });
            Add("✕", null, delegate { Finish(Done.None); });
            Controls.Add(bar);
        }

        ToolStripButton Add(string text, object tag, Action f)
        {
            var b = new ToolStripButton(text) { Tag = tag };
            // After every action the checked states are refreshed and the form repaints.
            b.Click += delegate { f(); Sync(); Invalidate(); };
            bar.Items.Add(b);
            return b;
        }

        // 選んでいる撮り方・色・太さを押したままに見せる
        void Sync()
        {
            foreach (ToolStripItem i in bar.Items)
            {
                var b = i as ToolStripButton;
                // The tag's type decides which current value the button is compared with; buttons
                // with any other tag are left unchecked.
                if (b != null) b.Checked = b.Tag is Tool ? (Tool)b.Tag == Tool : b.Tag is Color ? (Color)b.Tag == Col : b.Tag is int && (int)b.Tag == LineWidth;
            }
        }

        // ソフトメニューは範囲ができてから
        void Place()
        {
            // LogicTests show the placement: below the range, or above it when there is no room
            // below, or else inside the screen's bottom edge.
            bar.Location = Logic.BarPos(Selection, bar.Size, all);
            // Hidden while there is no range.
            bar.Visible = Selection.Width > 0 && Selection.Height > 0;
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); Sync(); Place(); }

        /// <summary>
        /// Removes the shape added last; text is added only when committed, so it is undone in
        /// commit order.
        /// </summary>
        void Undo() { if (Shapes.Count > 0) Shapes.RemoveAt(Shapes.Count - 1); Invalidate(); }

        void Finish(Done d)
        {
            Result = d;
            if (d != Done.None)
            {
                Output = new Bitmap(Selection.Width, Selection.Height);
                using (Graphics g = Graphics.FromImage(Output))
                {
                    // Copies the range out of the screenshot to the output's origin.
                    g.DrawImage(shot, new Rectangle(Point.Empty, Selection.Size), Selection, GraphicsUnit.Pixel);
                    // Shapes are in picture coordinates, so with a range at (30,40) a point at
                    // (50,60) lands at (20,20) in the output.
                    g.TranslateTransform(-Selection.X, -Selection.Y);
                    Draw(g);
                }
            }
            // Result and Output are set before closing, so whoever reads them after Close sees the
            // final values.
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyData includes the modifiers, so only exactly Ctrl+Z undoes; Ctrl+Shift+Z does
            // not.
            if (e.KeyCode == Keys.Escape) Finish(Done.None);
            else if (e.KeyData == (Keys.Control | Keys.Z)) Undo();
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // A click while a text box is open commits the text and does nothing else.
            if (box != null) { EndText(true); return; }
            Point p = e.Location;
            down = p; was = Selection;
            // Hit returns "" outside the range, "move" inside it, or a handle name near an edge or
            // corner.
            string h = Logic.Hit(Selection, p, Logic.HANDLE);
            // 縁と角はどの道具でも掴める。範囲がまだなければ、どの道具でも範囲を作る
            if (h != "" && h != "move") mode = h;
            else if (Selection.Width == 0 || Tool == Tool.Range) mode = h == "move" ? h : "new";
            else if (!Selection.Contains(p)) return;
            else if (Tool == Tool.Text) { StartText(p); return; }
            else
            {
                // Every shape starts with zero length at the press point; the number it gets is
                // only drawn for the numbered-marker tool.
                cur = new Shape { Kind = Tool, Start = p, End = p, Color = Col, Width = LineWidth, Number = Logic.NextNum(Shapes), Points = new List<Point> { p } };
                Shapes.Add(cur);
                // A numbered marker is complete on press; clearing cur keeps mouse moves and
                // release from changing or removing it.
                if (Tool == Tool.Num) cur = null;  // 番号は押したところに置くだけ
            }
            // The bar is hidden while the range changes and shown again by Place on release.
            if (mode != null) bar.Visible = false;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.Location;
            if (mode == "new") Selection = Logic.Rect(down, p, all);
            else if (mode != null) Selection = Logic.Drag(was, mode, p.X - down.X, p.Y - down.Y, all);
            else if (cur != null) { cur.End = p; if (cur.Kind == Tool.Pen) cur.Points.Add(p); }
            else return;
            // Repaints only when a range or a shape actually changed.
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // 動かさずに押しただけなら、その下の窓
            if (mode == "new" && e.Location == down)
            {
                // With the windows listed top first, the SnipFormTests case picks the small window
                // over the larger one behind it at the same point.
                Rectangle w = Logic.WindowAt(wins, down);
                Selection = Logic.Rect(w.Location, new Point(w.Right, w.Bottom), all);
            }
            // A click with no drag leaves a zero-length shape, which is dropped; pen strokes are
            // kept as they are.
            if (cur != null && cur.Kind != Tool.Pen && cur.Start == cur.End) Shapes.Remove(cur);
            // Only a range change needs the bar placed again.
            if (mode != null) Place();
            mode = null; cur = null;
            Invalidate();
        }

        void StartText(Point p)
        {
            // Font and colour match what Draw will use, so the typed preview looks like the final
            // text; the shape is only added in EndText.
            box = new TextBox { Location = p, Width = 300, Font = TextFont(LineWidth), ForeColor = Col, Tag = new Shape { Kind = Tool.Text, Start = p, Color = Col, Width = LineWidth } };
            // SuppressKeyPress stops Enter or Escape from also reaching the text box itself.
            box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndText(e.KeyCode == Keys.Enter); } };
            Controls.Add(box);
            box.Focus();
        }

        // Enter で文字を置く。Esc や空の文字は何も置かない
        void EndText(bool keep)
        {
            var s = (Shape)box.Tag;
            s.Text = box.Text;
            if (keep && s.Text != "") Shapes.Add(s);
            // box must be cleared, because OnMouseDown treats any non-null box as text still being
            // typed.
            Controls.Remove(box); box.Dispose(); box = null;
            // Focus returns to the form so Escape and Ctrl+Z reach OnKeyDown again.
            Focus(); Invalidate();
        }

        /// <summary>
        /// Pixel sizes: width 1 → 16, 2 → 20, 3 → 24.
        /// </summary>
        static Font TextFont(int w) { return new Font(FontFamily.GenericSansSerif, 12 + w * 4, FontStyle.Bold, GraphicsUnit.Pixel); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Drawn unscaled at the origin, so client coordinates equal picture coordinates.
            g.DrawImageUnscaled(shot, 0, 0);
            // 範囲の外は暗く
            using (Region dark = new Region(all))
            using (Brush b = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) { dark.Exclude(Selection); g.FillRegion(b, dark); }
            if (Selection.Width == 0) return;
            // Clipping hides any part of a shape outside the range, matching the crop in Finish.
            g.SetClip(Selection); Draw(g); g.ResetClip();
            Rectangle r = Selection;
            // Draw left antialiasing on; the frame and handles are drawn with it off.
            g.SmoothingMode = SmoothingMode.None;
            g.DrawRectangle(Pens.White, r);
            int[] xs = { r.Left, r.Left + r.Width / 2, r.Right }, ys = { r.Top, r.Top + r.Height / 2, r.Bottom };
            // A 3×3 grid of corners and midpoints without the centre gives eight square handles,
            // each centred on its point.
            foreach (int x in xs) foreach (int y in ys) if (x != xs[1] || y != ys[1]) g.FillRectangle(Brushes.White, x - Logic.HANDLE / 2, y - Logic.HANDLE / 2, Logic.HANDLE, Logic.HANDLE);
        }

        // 書いたものを描く（画面にも仕上がりにも、同じように）
        void Draw(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The marker is translucent red-style ink at alpha 110 and eight times the width;
            // other pens are twice the width with round ends, so width 2 gives a 4-pixel line and
            // a 16-pixel marker.
            foreach (Shape s in Shapes)
            using (Pen p = new Pen(s.Kind == Tool.Mark ? Color.FromArgb(110, s.Color) : s.Color, s.Kind == Tool.Mark ? s.Width * 8 : s.Width * 2) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (Brush b = new SolidBrush(s.Color))
            {
                // Normalising Start and End lets boxes and mosaics be dragged in any direction.
                Rectangle r = Logic.Rect(s.Start, s.End, all);
                if (s.Kind == Tool.Box) g.DrawRectangle(p, r);
                else if (s.Kind == Tool.Arrow) { g.DrawLine(p, s.Start, s.End); g.FillPolygon(b, Logic.ArrowHead(s.Start, s.End, s.Width)); }
                else if (s.Kind == Tool.Pen && s.Points.Count > 1) g.DrawLines(p, s.Points.ToArray());
                else if (s.Kind == Tool.Mark) g.DrawLine(p, s.Start, s.End);
                else if (s.Kind == Tool.Text) using (Font f = TextFont(s.Width)) g.DrawString(s.Text, f, b, s.Start);
                else if (s.Kind == Tool.Mosaic && r.Width > 0 && r.Height > 0)
                {
                    // 目ごとに、その真ん中の色でぬる
                    int c = Logic.MosaicCell(r.Width, r.Height);
                    // Colours are taken from the screenshot, not from shapes drawn earlier. A
                    // 120×120 mosaic in SnipFormTests gets 20-pixel cells, each filled from the
                    // pixel 10 in and 10 down; partial cells at the edges sample their last column
                    // or row instead.
                    for (int x = r.Left; x < r.Right; x += c)
                        for (int y = r.Top; y < r.Bottom; y += c)
                            using (Brush m = new SolidBrush(shot.GetPixel(Math.Min(x + c / 2, r.Right - 1), Math.Min(y + c / 2, r.Bottom - 1))))
                                g.FillRectangle(m, x, y, Math.Min(c, r.Right - x), Math.Min(c, r.Bottom - y));
                }
                else if (s.Kind == Tool.Num)
                {
                    // Diameter 24, 30 or 36 for widths 1 to 3; the label font is half of it,
                    // centred in the circle.
                    int d = 18 + s.Width * 6;
                    RectangleF c = new RectangleF(s.Start.X - d / 2, s.Start.Y - d / 2, d, d);
                    g.FillEllipse(b, c);
                    using (Font f = new Font(FontFamily.GenericSansSerif, d / 2, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(s.Number.ToString(), f, Brushes.White, c, sf);
                }
            }
        }
    }
}
