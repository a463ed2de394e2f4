/*
 * Decides whether a point lies inside, or within a tolerance of, a closed outline whose edges may
 * be circular arcs given by bulge values. Each edge runs from one vertex to the next, with the
 * last edge closing back to the first. Flat edges use a segment-distance test plus the usual
 * even-odd ray-crossing toggle. Arc edges first check the distance to the arc. They then split the
 * arc into pieces that are monotone in Y and count where a horizontal ray from the point crosses
 * each piece. Any near hit returns true at once, otherwise the crossing parity decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using TortaRia.RecNest.Geometry;

namespace AcadInterop {
    sealed class BulgedPolygonClearance {
        readonly Point2[] vertices;
        readonly double[] bulges;

        /// <summary>
        /// At least two vertices are needed, with exactly one bulge per vertex; bulges[i] shapes
        /// the edge that leaves vertex i. Both lists are copied to arrays.
        /// </summary>
        internal BulgedPolygonClearance(IReadOnlyList<Point2> points, IReadOnlyList<double> bulges) {
            if (points == null || bulges == null || points.Count < 2 || points.Count != bulges.Count) {
                throw new ArgumentException(StringTable.GetString400());
            }
            vertices = points.ToArray();
            this.bulges = bulges.ToArray();
        }

        internal bool IsWithinClearance(Point2 p, double tol) {
            bool inside = false;
            for (int i = 0; i < vertices.Length; ++i) {
                Point2 a = vertices[i], b = vertices[(i + 1) % vertices.Length];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                // Endpoint proximity is tested before the zero-length skip, so a repeated vertex
                // still counts as a hit.
                if (Distance(p, a) <= tol || Distance(p, b) <= tol) return true;
                if (len == 0) continue;

                double bulge = bulges[i];
                // Bulge times half the chord is the arc's height above its chord; when that height
                // is within tol, the edge is handled as a straight segment.
                if (bulge == 0 || Math.Abs(bulge) * len / 2 <= tol) {
                    double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (len * len);
                    // The cross product equals perpendicular distance times len, so comparing it
                    // with tol * len avoids a division.
                    if (t >= 0 && t <= 1 && Math.Abs(dx * (p.Y - a.Y) - dy * (p.X - a.X)) <= tol * len) return true;
                    if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * dx / dy) inside = !inside;
                    continue;
                }

                // The centre, relative to a, is the chord midpoint moved along the chord's left
                // normal by len * (1/bulge - bulge)/4; sweep is the signed arc angle,
                // 4·atan(bulge).
                double halfChord = len / 2, centreShift = (1 / bulge - bulge) / 4;
                double centreX = dx / 2 - dy * centreShift, centreY = dy / 2 + dx * centreShift;
                double radius = Math.Sqrt(centreX * centreX + centreY * centreY), sweep = 4 * Math.Atan(bulge);
                double startAngle = Math.Atan2(-centreY, -centreX);
                // Local frame: x runs along the chord from a and y toward its left, both in
                // drawing units; in this frame the centre sits at (len/2, len * centreShift).
                double localX = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len;
                double localY = (dx * (p.Y - a.Y) - dy * (p.X - a.X)) / len;
                double localCentreX = localX - halfChord, localCentreY = localY - len * centreShift;
                double localRadius = Math.Sqrt(localCentreX * localCentreX + localCentreY * localCentreY);
                // The numerator equals localRadius² - radius², so dividing by their sum gives the
                // signed distance from p to the circle without cancellation.
                double localArc = (localX * (localX - len) + localY * (localY - 2 * len * centreShift))
                                  / (localRadius + radius);
                if (localRadius > 0 && Math.Abs(localArc) <= tol) {
                    double nearestX = localX - localCentreX * (localArc / localRadius);
                    double nearestY = localY - localCentreY * (localArc / localRadius);
                    // The nearest circle point belongs to the arc when its local y is zero or
                    // opposite in sign to the bulge. For arcs up to a half circle (|bulge| ≤ 1),
                    // it must also lie between the chord ends.
                    if (Math.Sign(bulge) * nearestY <= 0 && (Math.Abs(bulge) > 1 || (nearestX >= 0 && nearestX <= len))) {
                        return true;
                    }
                }

                // Adds the sweep fractions strictly inside the arc where it passes the circle's
                // top or bottom, so each piece between sorted boundaries is crossed at most once
                // by a horizontal line.
                List<double> boundaries = new List<double> { 0, 1 };
                foreach (double dir in new[] { 1.0, -1.0 }) {
                    double boundaryAngle = Sweep(Math.Sign(sweep) * Math.Atan2(-centreX * dir, -centreY * dir));
                    double t = boundaryAngle / Math.Abs(sweep);
                    if (t > 0 && t < 1) boundaries.Add(t);
                }
                boundaries.Sort();
                for (int s = 1; s < boundaries.Count; ++s) {
                    double a0 = startAngle + sweep * boundaries[s - 1];
                    double a1 = startAngle + sweep * boundaries[s];
                    // Piece ends are given as heights above a: the first piece starts at 0 (a),
                    // the last ends at dy (b), and interior ends are the circle's top or bottom,
                    // picked by the sine of their angle.
                    double y0 = s == 1 ? 0 : Y(centreX, centreY, radius, Math.Sin(a0) > 0);
                    double y1 = s == boundaries.Count - 1 ? dy : Y(centreX, centreY, radius, Math.Sin(a1) > 0);
                    double py = p.Y - a.Y;
                    if ((y0 > py) != (y1 > py)) {
                        // Solves x² - 2·centreX·x + py(py - 2·centreY) = 0 for where the ray's
                        // line meets the circle. denom is one root and discriminant/denom is the
                        // other, since the two roots multiply to the constant term.
                        double discriminant = py * (py - 2 * centreY);
                        double root = Math.Sqrt(Math.Max(0, centreX * centreX - discriminant));
                        double denom = centreX + (centreX >= 0 ? root : -root);
                        double x0 = denom == 0 ? 0 : discriminant / denom;
                        double tMid = sweep * (boundaries[s - 1] + boundaries[s]) / 2;
                        double yMid = -centreX * Math.Cos(tMid) + centreY * Math.Sin(tMid);
                        double x = a.X + (yMid >= 0 ? Math.Max(denom, x0) : Math.Min(denom, x0));
                        if (p.X < x) inside = !inside;
                    }
                }
            }
            return inside;
        }

        /// <summary>
        /// Gives the circle's top (major) or bottom height relative to a, that is cy ± r. The
        /// fraction form avoids cancellation; for example cx=3, cy=-4, r=5 gives 9/9 = 1 = cy + r.
        /// </summary>
        static double Y(double cx, double cy, double r, bool major) {
            if (major && cy < 0) return cx * cx / (r - cy);
            if (!major && cy > 0) return -cx * cx / (r + cy);
            return cy + (major ? r : -r);
        }

        /// <summary>
        /// Maps an angle into [0, 2π); for example -π/2 becomes 3π/2.
        /// </summary>
        static double Sweep(double radians) {
            double value = radians % (2 * Math.PI);
            return value < 0 ? value + 2 * Math.PI : value;
        }

        static double Distance(Point2 a, Point2 b) {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
