/*
 * Unit tests for Logic's geometry helpers, mostly inside a 100×100 area.
 */
using System.Drawing;
using Xunit;

namespace RensaTia.Tests
{
    public class LogicTests
    {
        static readonly Rectangle Area = new Rectangle(0, 0, 100, 100);
        static Point P(int x, int y) { return new Point(x, y); }

        [Fact]
        public void RectOrdersAndClamps()
        {
            // Corners given in any order produce the same normalised rectangle.
            Assert.Equal(new Rectangle(10, 20, 30, 40), Logic.Rect(P(40, 60), P(10, 20), Area));
            Assert.Equal(new Rectangle(0, 0, 50, 100), Logic.Rect(P(-10, -5), P(50, 200), Area));
            // A rectangle entirely outside the area comes back with zero width.
            Assert.Equal(0, Logic.Rect(P(150, 10), P(200, 20), Area).Width);
        }

        [Fact]
        public void HitFindsEdgesCornersAndInside()
        {
            var r = new Rectangle(100, 100, 200, 100);
            // (95,105) lies outside the rectangle but within 8 of its top-left corner.
            Assert.Equal("nw", Logic.Hit(r, P(95, 105), 8));
            Assert.Equal("e", Logic.Hit(r, P(305, 150), 8));
            Assert.Equal("move", Logic.Hit(r, P(200, 150), 8));
            Assert.Equal("", Logic.Hit(r, P(320, 150), 8));
            Assert.Equal("", Logic.Hit(Rectangle.Empty, P(0, 0), 8));
            // In a 10-pixel-high rectangle, (25,6) still counts as the top edge rather than
            // inside.
            Assert.Equal("n", Logic.Hit(new Rectangle(0, 0, 50, 10), P(25, 6), 8));
        }

        [Fact]
        public void DragMovesInsideResizesAndFlips()
        {
            var r = new Rectangle(10, 10, 20, 20);
            // Moving keeps the size and stops at the area: x 10+200 becomes 80, y 10−50 becomes 0.
            Assert.Equal(new Rectangle(80, 0, 20, 20), Logic.Drag(r, "move", 200, -50, Area));
            // The west edge dragged past the east edge flips: 10+30=40 lies beyond 30, giving
            // 30..40.
            Assert.Equal(new Rectangle(30, 10, 10, 20), Logic.Drag(r, "w", 30, 0, Area));
            Assert.Equal(new Rectangle(0, 0, 30, 30), Logic.Drag(r, "nw", -20, -20, Area));
        }

        [Fact]
        public void BarGoesBelowThenAboveThenInside()
        {
            var s = new Rectangle(0, 0, 1000, 800); var bar = new Size(200, 30);
            // Right-aligned with the range (500−200=300) and 8 below its bottom (300+8).
            Assert.Equal(P(300, 308), Logic.BarPos(new Rectangle(100, 100, 400, 200), bar, s));
            // No room below the bottom at 790, so it goes above: 600−8−30=562.
            Assert.Equal(P(300, 562), Logic.BarPos(new Rectangle(100, 600, 400, 190), bar, s));
            // No room above or below, so it is clamped inside: x 8, y 800−8−30=762.
            Assert.Equal(P(8, 762), Logic.BarPos(new Rectangle(0, 0, 100, 800), bar, s));
        }

        [Fact]
        public void NextNumCountsOnFromTheHighest()
        {
            Assert.Equal(1, Logic.NextNum(new[] { new Shape { Kind = Tool.Box, Number = 5 } }));
            // The highest number plus one, not the count; other kinds of shape are ignored, so the
            // first case gives 1.
            Assert.Equal(4, Logic.NextNum(new[] { new Shape { Kind = Tool.Num, Number = 3 }, new Shape { Kind = Tool.Num, Number = 2 } }));
        }
    }
}
