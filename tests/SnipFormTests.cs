/*
 * Tests that drive SnipForm directly through the Ui helpers on 200×200 pictures, either all white
 * or a fixed colour pattern. The screen sits at the origin unless a test moves it, so picture and
 * screen coordinates match. Drawing tests select the whole picture at width 1 with the first
 * colour, copy, and check single output pixels.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RensaTia.Tests
{
    public class SnipFormTests
    {
        static readonly Color Red = SnipForm.Colors[0], White = Color.White;
        static Point P(int x, int y) { return new Point(x, y); }
        static Bitmap Pic(bool noise)
        {
            var b = new Bitmap(200, 200);
            // Each pixel gets a colour from its coordinates, so a shifted copy shows up as a
            // mismatch.
            for (int x = 0; x < 200; x++) for (int y = 0; y < 200; y++) b.SetPixel(x, y, noise ? Color.FromArgb(x * 7 % 256, y * 13 % 256, x * y % 256) : White);
            return b;
        }
        static SnipForm Form(Bitmap b, Rectangle sel) { return new SnipForm(b, new Rectangle(0, 0, 200, 200), new List<Rectangle>(), sel); }
        static SnipForm Whole(Tool t, Bitmap b = null) { var f = Form(b ?? Pic(false), new Rectangle(0, 0, 200, 200)); f.Tool = t; f.LineWidth = 1; return f; }
        static Bitmap Copy(SnipForm f) { Ui.Press(f, "コピー"); return f.Output; }
        static Bitmap Draw(Tool t, params Point[] drag) { var f = Whole(t); Ui.Drag(f, drag); return Copy(f); }
        /// <summary>
        /// Comparing ARGB ints avoids the named-colour versus plain-value differences in Color
        /// equality.
        /// </summary>
        static void Is(Color c, Bitmap o, int x, int y) { Assert.Equal(c.ToArgb(), o.GetPixel(x, y).ToArgb()); }

        [Fact]
        public void RangeByDragOrByClickOnAWindow() => Ui.Run(delegate
        {
            var wins = new List<Rectangle> { new Rectangle(0, 0, 50, 50), new Rectangle(-100, -50, 200, 200) };
            // With the screen at (−100,−50), the first window becomes (100,50,50,50) and the
            // second covers the whole picture.
            var f = new SnipForm(Pic(false), new Rectangle(-100, -50, 200, 200), wins, Rectangle.Empty) { Tool = Tool.Range };
            // A drag from bottom-right to top-left still gives a normalised range.
            Ui.Drag(f, P(60, 40), P(10, 10));
            Assert.Equal(new Rectangle(10, 10, 50, 30), f.Selection);
            // A single point is a click: the window under it becomes the range.
            Ui.Drag(f, P(120, 70));
            Assert.Equal(new Rectangle(100, 50, 50, 50), f.Selection);
        });

        [Fact]
        public void EdgesResizeWithAnyToolAndRangeMovesOrMakesNew() => Ui.Run(delegate
        {
            var f = Form(Pic(false), new Rectangle(50, 50, 100, 100));
            // (150,100) is on the east edge, so the default box tool resizes instead of drawing.
            Ui.Drag(f, P(150, 100), P(170, 100));
            Assert.Equal(new Rectangle(50, 50, 120, 100), f.Selection);
            f.Tool = Tool.Range;
            Ui.Drag(f, P(100, 100), P(110, 120));
            Assert.Equal(new Rectangle(60, 70, 120, 100), f.Selection);
            // Outside the range with the range tool a new range is started, and no shape is added.
            Ui.Drag(f, P(10, 10), P(30, 40));
            Assert.Equal(new Rectangle(10, 10, 20, 30), f.Selection);
            Assert.Empty(f.Shapes);
        });

        [Fact]
        public void BarSitsBelowTheRangeOrAbove() => Ui.Run(delegate
        {
            var f = Form(Pic(false), Rectangle.Empty);
            Ui.Drag(f, P(10, 10), P(100, 60));
            Assert.True(Ui.Bar(f).Top > 60);
            Ui.Drag(f, P(10, 150), P(100, 199));
            Assert.True(Ui.Bar(f).Bottom < 150);
        });

        [Fact]
        public void OutputIsTheRangeAndCancelGivesNone() => Ui.Run(delegate
        {
            var b = Pic(true);
            var f = Form(b, new Rectangle(30, 40, 50, 60));
            Ui.Press(f, "保存");
            Assert.Equal(Done.Save, f.Result);
            Assert.Equal(new Size(50, 60), f.Output.Size);
            // Each output pixel equals the source pixel offset by the range origin (30,40).
            for (int x = 0; x < 50; x++) for (int y = 0; y < 60; y++) Is(b.GetPixel(30 + x, 40 + y), f.Output, x, y);
            f = Form(b, new Rectangle(30, 40, 50, 60));
            Ui.Press(f, "✕");
            Assert.Equal(Done.None, f.Result); Assert.Null(f.Output);
            f = Form(b, new Rectangle(30, 40, 50, 60));
            // OnKeyDown is protected, so it is called through reflection.
            Ui.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(Done.None, f.Result); Assert.Null(f.Output);
        });

        [Fact]
        public void BoxIsAnOutline() => Ui.Run(delegate
        {
            var o = Draw(Tool.Box, P(20, 20), P(80, 60));
            Is(Red, o, 20, 40); Is(White, o, 50, 40);
        });

        [Fact]
        public void ArrowHasShaftAndHead() => Ui.Run(delegate
        {
            var o = Draw(Tool.Arrow, P(20, 100), P(150, 100));
            // At width 1 the shaft is 2 pixels thick, so y=103 is white at x=60 but red at x=140
            // inside the head.
            Is(Red, o, 60, 100); Is(Red, o, 140, 103); Is(White, o, 60, 103);
        });

        [Fact]
        public void PenGoesThroughEveryPoint() => Ui.Run(delegate
        {
            var o = Draw(Tool.Pen, P(20, 20), P(100, 20), P(100, 100));
            Is(Red, o, 100, 60); Is(White, o, 60, 60);
        });

        [Fact]
        public void MarkIsSeeThrough() => Ui.Run(delegate
        {
            Color c = Draw(Tool.Mark, P(20, 150), P(180, 150)).GetPixel(100, 153);
            // Red at alpha 110 over white keeps R high and lifts G between red's and white's.
            Assert.True(c.R > 200 && c.G > Red.G + 20 && c.G < 240);
        });

        [Fact]
        public void MosaicCellsAreUniform() => Ui.Run(delegate
        {
            var b = Pic(true); var f = Whole(Tool.Mosaic, b);
            Ui.Drag(f, P(20, 20), P(140, 140));
            var o = Copy(f);
            // The first 20-pixel cell takes the pixel at (30,30); (150,150) lies outside the
            // mosaic and is unchanged.
            for (int x = 20; x < 40; x++) for (int y = 20; y < 40; y++) Is(b.GetPixel(30, 30), o, x, y);
            Is(b.GetPixel(150, 150), o, 150, 150);
        });

        [Fact]
        public void TextIsTypedAtTheClickAndEmptyAddsNothing() => Ui.Run(delegate
        {
            var f = Whole(Tool.Text);
            foreach (string s in new[] { "", "AB" })
            {
                // A single-point drag is a click that opens the text box; the empty first entry
                // adds nothing.
                Ui.Drag(f, P(50, 50));
                var box = f.Controls.OfType<TextBox>().Single();
                box.Text = s;
                Ui.Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            }
            Assert.Equal("AB", f.Shapes.Single().Text);
            var o = Copy(f);
            Assert.Contains(Enumerable.Range(50, 30), x => o.GetPixel(x, 60).ToArgb() == Red.ToArgb());
        });

        [Fact]
        public void NumbersCountAndUndoTakesTheLast() => Ui.Run(delegate
        {
            var f = Whole(Tool.Num);
            Ui.Drag(f, P(50, 50)); Ui.Drag(f, P(100, 100));
            // Ctrl+Z removes number 2, so the next marker is numbered 2 again.
            Ui.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
            Ui.Drag(f, P(150, 150));
            Assert.Equal(new[] { 1, 2 }, f.Shapes.Select(s => s.Number));
            Ui.Press(f, "↶ 戻す");
            var o = Copy(f);
            // The marker at (50,50) has radius 12, so (40,50) is inside it; the undone one at
            // (150,150) is gone.
            Is(Red, o, 40, 50); Is(White, o, 150, 150);
        });
    }
}
