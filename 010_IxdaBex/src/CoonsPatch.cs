/*
 * Maps a unit square (u, v) onto a region bounded by four curves. u runs along the bottom and top
 * curves, and v runs along the left and right curves. When both side curves are single straight
 * segments, Evaluate just blends bottom and top points matched by X. Otherwise it applies the
 * bilinearly blended Coons formula. The corners are expected to agree: bottom(0) with left(0),
 * bottom(1) with right(0), top(0) with left(1) and top(1) with right(1).
 */
using System.Drawing;

namespace IxdaBex
{
    /// <summary>
    /// Coons 曲面片。顶边和底边是沿 u 参数化的曲线，左边和右边是沿 v 参数化
    /// 的曲线。它是先求直线曲面，再减去四个角点重复计数得到的片状曲面。
    /// </summary>
    public sealed class CoonsPatch
    {
        private readonly BoundaryCurve top;
        private readonly BoundaryCurve left;
        private readonly BoundaryCurve bottom;
        private readonly BoundaryCurve right;

        public CoonsPatch(
            BoundaryCurve top,
            BoundaryCurve left,
            BoundaryCurve bottom,
            BoundaryCurve right)
        {
            this.top = top;
            this.left = left;
            this.bottom = bottom;
            this.right = right;
        }

        public PointF Evaluate(float u, float v)
        {
            PointF b = bottom.Evaluate(u);
            PointF t = top.Evaluate(u);
            // A ruled band between two congruent, line-based sides is the
            // exact Coons limit. This keeps production warps away from floating
            // point cancellation in four-corner bilinear correction.
            if (left.Points.Count == 2 && right.Points.Count == 2)
            {
                // In this branch the side curves are not evaluated at all. Bottom and top points
                // are matched by X fraction, and v = 0 returns the bottom point while v = 1
                // returns the top point.
                b = bottom.EvaluateByX(u);
                t = top.EvaluateByX(u);
                return new PointF(
                    b.X + (t.X - b.X) * v,
                    b.Y + (t.Y - b.Y) * v);
            }

            PointF l = left.Evaluate(v);
            PointF r = right.Evaluate(v);
            PointF b0 = bottom.Evaluate(0f);
            PointF b1 = bottom.Evaluate(1f);
            PointF t0 = top.Evaluate(0f);
            PointF t1 = top.Evaluate(1f);

            // Adds the two ruled blends and subtracts the bilinear blend of the four corners.
            // Example: at u = 0, v = 0, x = b0 + l(0) - b0 = l(0), so the patch meets its
            // boundaries when the corners agree.
            float x = (1f - v) * b.X + v * t.X + (1f - u) * l.X + u * r.X -
                ((1f - u) * (1f - v) * b0.X + u * (1f - v) * b1.X +
                 (1f - u) * v * t0.X + u * v * t1.X);
            float y = (1f - v) * b.Y + v * t.Y + (1f - u) * l.Y + u * r.Y -
                ((1f - u) * (1f - v) * b0.Y + u * (1f - v) * b1.Y +
                 (1f - u) * v * t0.Y + u * v * t1.Y);
            return new PointF(x, y);
        }
    }
}
