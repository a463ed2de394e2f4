/*
 * Represents an open polyline whose points are parameterised by t from 0 to 1 using cumulative
 * path length, so equal steps in t cover equal distances along the curve. The constructor measures
 * every segment once, and Evaluate binary-searches those running totals. EvaluateByX instead
 * spreads t evenly across the X span between the end points. Reverse and Transform build new
 * curves through the same constructor, so its two-point and non-zero-length checks apply to them
 * as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxdaBex
{
    /// <summary>
    /// 有限长度、按弧长参数化的边界曲线。
    /// </summary>
    public sealed class BoundaryCurve
    {
        /// <summary>
        /// cumulative[i] is the path length from Points[0] to Points[i]. Entry 0 stays 0 and the
        /// values never decrease, which Array.BinarySearch in Evaluate relies on.
        /// </summary>
        private readonly float[] cumulative;

        public BoundaryCurve(IEnumerable<PointF> points)
        {
            Points = points.ToArray();
            if (Points.Count < 2)
            {
                throw new ArgumentException("边界曲线至少需要两个点。", nameof(points));
            }

            cumulative = new float[Points.Count];
            for (int i = 1; i < Points.Count; i++)
            {
                cumulative[i] = cumulative[i - 1] +
                    Distance(Points[i - 1], Points[i]);
            }

            // A total length at or below 1e-5 is rejected, so Evaluate always has a positive
            // length to scale t by.
            if (cumulative[cumulative.Length - 1] <= 1e-5f)
            {
                throw new ArgumentException("边界曲线长度为零。", nameof(points));
            }
        }

        public IReadOnlyList<PointF> Points { get; }

        public PointF Evaluate(float t)
        {
            if (t <= 0f)
            {
                return Points[0];
            }
            if (t >= 1f)
            {
                return Points[Points.Count - 1];
            }

            // Example: for points (0,0), (3,0), (3,4) the totals are 0, 3, 7, so t = 0.5 gives a
            // target of 3.5. The search misses and points to entry 2, so local = (3.5 - 3) / 4 =
            // 0.125 and the result is (3, 0.5).
            float target = t * cumulative[cumulative.Length - 1];
            int index = Array.BinarySearch(cumulative, target);
            if (index >= 0)
            {
                return Points[index];
            }

            // The complement of a miss is the first total larger than target. Because 0 < target
            // and cumulative[0] is 0, index is at least 1, so index - 1 is valid.
            index = ~index;
            float a = cumulative[index - 1];
            float b = cumulative[index];
            // A zero-length segment, made by repeated points, yields its start point instead of
            // dividing by zero.
            float local = (b - a) <= 1e-6f ? 0f : (target - a) / (b - a);
            return Lerp(Points[index - 1], Points[index], local);
        }

        public PointF EvaluateByX(float t)
        {
            if (t <= 0f)
            {
                return Points[0];
            }
            if (t >= 1f)
            {
                return Points[Points.Count - 1];
            }

            // x is taken at fraction t between the first and last X. The first segment whose X
            // range (widened by 1e-4) contains x is used, so on a curve that doubles back in X the
            // earliest match wins.
            float x = Points[0].X + (Points[Points.Count - 1].X -
                Points[0].X) * t;
            for (int i = 1; i < Points.Count; i++)
            {
                PointF a = Points[i - 1];
                PointF b = Points[i];
                if (x >= Math.Min(a.X, b.X) - 1e-4f &&
                    x <= Math.Max(a.X, b.X) + 1e-4f)
                {
                    float dx = b.X - a.X;
                    // A vertical segment returns its start point.
                    float local = Math.Abs(dx) <= 1e-6f ? 0f : (x - a.X) / dx;
                    return Lerp(a, b, local);
                }
            }

            // If no segment spans x, it falls back to arc-length evaluation.
            return Evaluate(t);
        }

        public BoundaryCurve Reverse()
        {
            return new BoundaryCurve(Points.Reverse());
        }

        public BoundaryCurve Transform(Func<PointF, PointF> transform)
        {
            return new BoundaryCurve(Points.Select(transform));
        }

        private static float Distance(PointF a, PointF b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static PointF Lerp(PointF a, PointF b, float t)
        {
            return new PointF(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t);
        }
    }
}
