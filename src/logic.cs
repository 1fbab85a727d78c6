/*
 * Pure geometry and helper calculations for the snipping editor: clamping a two-point range to a
 * screen area, finding which edge or corner a press lands on, applying a drag, and computing
 * arrowheads, mosaic cell size, the next number label, the output file name, toolbar placement and
 * the window under a point. Hit's result feeds straight into Drag: one or two compass letters
 * resize those edges, "move" shifts the whole rectangle. Shape is one annotation whose fields are
 * read according to its Kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RensaTia
{
    // 書いたものの一つ一つ
    public class Shape
    {
        public Tool Kind;
        public Point Start, End;              // 囲み・矢印・モザイクはこの対角、線やマーカーは始めと終わり
        public List<Point> Points;            // ペンは動かした点すべて
        public Color Color;
        public int Width;                     // 線の太さ 1/2/3
        public string Text;                   // 文字
        public int Number;                    // 番号
    }

    public static class Logic
    {
        public const int HANDLE = 8;          // 掴める大きさ

        // 二つの点から、画面から外へ出ない四角い範囲を作る
        public static Rectangle Rect(Point a, Point b, Rectangle area)
        {
            // Min and Max normalize the corners, so dragging in any direction works. For example
            // a=(50,80), b=(10,20) inside area (0,0,100,100) gives (10,20,40,60).
            int l = Math.Max(area.Left, Math.Min(a.X, b.X));
            int t = Math.Max(area.Top, Math.Min(a.Y, b.Y));
            int r = Math.Min(area.Right, Math.Max(a.X, b.X));
            int bt = Math.Min(area.Bottom, Math.Max(a.Y, b.Y));
            // If both points fall outside the area on the same side, r ends below l and the width
            // is clamped to 0 rather than going negative.
            return new Rectangle(l, t, Math.Max(0, r - l), Math.Max(0, bt - t));
        }

        // ドラッグを始めた場所が、何のしるしの上かを調べる
        public static string Hit(Rectangle r, Point p, int h)
        {
            // A zero width means no range has been made yet, so nothing can be grabbed.
            if (r.Width == 0) return "";
            if (p.X < r.Left - h || p.X > r.Right + h || p.Y < r.Top - h || p.Y > r.Bottom + h) return "";
            // Top is tested before bottom, so on a very short range the top edge wins. Example:
            // r=(100,100,200,50), h=8, p=(105,148) gives "s" here and "w" below, so "sw".
            string v = (Math.Abs(p.Y - r.Top) <= h) ? "n" : (Math.Abs(p.Y - r.Bottom) <= h ? "s" : "");
            string s = (Math.Abs(p.X - r.Left) <= h) ? "w" : (Math.Abs(p.X - r.Right) <= h ? "e" : "");
            if (v + s != "") return v + s;
            return "move";
        }

        // 掴んで動かして、画面の中からはみ出さないようにする
        public static Rectangle Drag(Rectangle r, string kind, int dx, int dy, Rectangle area)
        {
            // Moving keeps the size and clamps the position so the whole rectangle stays inside
            // the area.
            if (kind == "move") return new Rectangle(Math.Max(area.Left, Math.Min(area.Right - r.Width, r.X + dx)),
                                                     Math.Max(area.Top, Math.Min(area.Bottom - r.Height, r.Y + dy)),
                                                     r.Width, r.Height);
            int l = r.Left, t = r.Top, rr = r.Right, b = r.Bottom;
            if (kind.Contains("w")) l += dx;
            if (kind.Contains("e")) rr += dx;
            if (kind.Contains("n")) t += dy;
            if (kind.Contains("s")) b += dy;
            // Passing through Rect re-sorts the edges, so dragging the left edge past the right
            // one flips the range instead of giving a negative width: left 100, right 200, "w"
            // with dx=150 yields 200 to 250.
            return Rect(new Point(l, t), new Point(rr, b), area);
        }

        // 矢印の先
        public static PointF[] ArrowHead(Point a, Point b, int w)
        {
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
            // The head grows with line width (width 2 gives 18 px), and each barb sits π/7 (about
            // 25.7°) off the shaft, behind the tip b.
            double len = 10 + w * 4, sp = Math.PI / 7;
            return new PointF[] { new PointF(b.X, b.Y),
                new PointF((float)(b.X - len * Math.Cos(ang - sp)), (float)(b.Y - len * Math.Sin(ang - sp))),
                new PointF((float)(b.X - len * Math.Cos(ang + sp)), (float)(b.Y - len * Math.Sin(ang + sp))) };
        }

        // モザイクの目（細かく潰れすぎないよう、最小の大きさでおさえる）
        public static int MosaicCell(int w, int h) { return Math.Max(8, (int)Math.Round(Math.Min(w, h) / 6.0)); }

        // 番号の次の数
        public static int NextNum(IEnumerable<Shape> shapes)
        {
            int n = 0;
            // Uses the highest existing number, not the count, so gaps left by deletions are not
            // refilled; with no numbered shapes the result is 1.
            foreach (Shape s in shapes) if (s.Kind == Tool.Num && s.Number > n) n = s.Number;
            return n + 1;
        }

        // 保存するファイルの名まえ
        public static string FileName(DateTime d) { return "snip_" + d.ToString("yyyyMMdd-HHmmss") + ".png"; }

        // ソフトメニューを置く場所（範囲の下、入らなければ上。右は画面の中に入る）
        public static Point BarPos(Rectangle sel, Size bar, Rectangle screen)
        {
            int y = sel.Bottom + 8;
            // Prefers 8 px below the range; if that crosses the bottom margin it goes above, and
            // if that also fails it sits inside the range along its bottom edge.
            if (y + bar.Height > screen.Bottom - 4) y = (sel.Top - bar.Height - 8 >= screen.Top + 4) ? sel.Top - bar.Height - 8 : sel.Bottom - bar.Height - 8;
            // The bar's right edge lines up with the range's right edge, then is clamped to 8 px
            // from the screen sides.
            int x = Math.Max(screen.Left + 8, Math.Min(screen.Right - bar.Width - 8, sel.Right - bar.Width));
            return new Point(x, Math.Max(screen.Top + 4, y));
        }

        // いちばん上に出ている窓
        public static Rectangle WindowAt(IList<Rectangle> wins, Point p)
        {
            // Returns the first match in list order, or Rectangle.Empty when no window contains
            // the point.
            foreach (Rectangle r in wins) if (r.Contains(p)) return r;
            return Rectangle.Empty;
        }
    }

    // どう仕上げに進んだか
    public enum Done { None, Copy, Save }

    // 撮り方・書き方
    public enum Tool { Range, Box, Arrow, Pen, Mark, Text, Mosaic, Num }
}
