/*
 * Holds data for pairing texts and entities with closed boundaries. AssociatedBoundary,
 * AssociatedText and AssociatedEntity each carry an id, an index and points, and the two
 * assignment types pair a boundary Id with one entity or one text. Every property is set only in a
 * constructor. Boundaries and entities check their id, index and point count and copy the points
 * they receive. Texts check only the rectangle and derive their probe, anchor and center points
 * from it and the optional point list.
 */
using App.Strings;
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TortaRia.RecNest.Cad
{
    /// <summary>带稳定身份、索引和面积的关联封闭边界。</summary>
    public sealed class AssociatedBoundary
    {
        /// <summary>
        /// Receives points that Create has already validated and copied, and computes Area once
        /// here, so reading Area never recomputes it.
        /// </summary>
        private AssociatedBoundary(string id, int index, Point2[] boundary)
        {
            Id = id;
            Index = index;
            Boundary = boundary;
            Area = ComputeArea(boundary);
        }

        public string Id { get; private set; }

        public int Index { get; private set; }

        public IReadOnlyList<Point2> Boundary { get; private set; }

        public double Area { get; private set; }

        /// <summary>创建关联封闭边界（复制点数组）；身份为空或点数不足时抛出 ArgumentException，索引为负时抛出 ArgumentOutOfRangeException。</summary>
        public static AssociatedBoundary Create(string id, int index, params Point2[] boundary)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException(StringTable.GetString364(), StringTable.GetString365());
            if (index < 0) throw new ArgumentOutOfRangeException(StringTable.GetString366());
            // Three points is the minimum; collinear or repeated points are still accepted and
            // simply give a small or zero area.
            if (boundary == null || boundary.Length < 3) throw new ArgumentException(StringTable.GetString367(), StringTable.GetString368());
            // Cloning means later writes to the caller's array cannot change Boundary or make it
            // disagree with the cached Area.
            return new AssociatedBoundary(id, index, (Point2[])boundary.Clone());
        }

        /// <summary>
        /// Shoelace formula: sums the cross product of each vertex with the next, wrapping to index
        /// 0 after the last, and halves the absolute value, so clockwise and counter-clockwise
        /// orders give the same area. For (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4, 0, the sum
        /// is 8 and the area is 4.
        /// </summary>
        private static double ComputeArea(IReadOnlyList<Point2> polygon)
        {
            double signedSum = 0d;
            for (int i = 0; i < polygon.Count; i++) signedSum += polygon[i].X * polygon[(i + 1) % polygon.Count].Y - polygon[(i + 1) % polygon.Count].X * polygon[i].Y;
            return Math.Abs(signedSum) / 2d;
        }
    }

    /// <summary>文字关联输入，包含外接矩形、探针点、锚点和中心点。</summary>
    public sealed class AssociatedText
    {
        /// <summary>创建文字关联输入；外接矩形为 NULL 时抛出 ArgumentNullException。</summary>
        public AssociatedText(string id, int index, Rect2 extents, string content, bool explicitlySelected)
            : this(id, index, extents, content, explicitlySelected, null)
        {
        }

        /// <summary>创建文字关联输入及去重后的探针点与锚点；外接矩形为 NULL 时抛出 ArgumentNullException。</summary>
        public AssociatedText(
            string id,
            int index,
            Rect2 extents,
            string content,
            bool explicitlySelected,
            IEnumerable<Point2> probePoints)
        {
            // Id, index and content are stored unchecked, unlike boundaries and entities; only a
            // null extents rectangle is rejected.
            Id = id;
            Index = index;
            Extents = extents ?? throw new ArgumentNullException(StringTable.GetString369());
            Content = content;
            ExplicitlySelected = explicitlySelected;
            // ProbePoints always begins with the rectangle center, followed by the distinct
            // supplied points. AnchorPoints holds only the distinct supplied points and is empty
            // when none are given.
            ProbePoints = ReadPoints(extents, probePoints);
            AnchorPoints = ReadPoints(probePoints);
            // Uses the same formula as the first probe point, so CenterPoint equals
            // ProbePoints[0]. For X 10, Y 20, Width 4, Height 6 it is (12, 23).
            CenterPoint = new Point2(extents.X + extents.Width / 2d, extents.Y + extents.Height / 2d);
        }

        public string Id { get; private set; }

        public int Index { get; private set; }

        public Rect2 Extents { get; private set; }

        public string Content { get; private set; }

        public bool ExplicitlySelected { get; private set; }

        public IReadOnlyList<Point2> ProbePoints { get; private set; }

        public IReadOnlyList<Point2> AnchorPoints { get; private set; }

        public Point2 CenterPoint { get; private set; }

        /// <summary>
        /// Keeps the first of any points whose X and Y both lie within 1e-12 of an already kept
        /// point. Each candidate is compared against every kept point, so the cost grows
        /// quadratically with input size.
        /// </summary>
        private static IReadOnlyList<Point2> ReadPoints(IEnumerable<Point2> source)
        {
            var result = new List<Point2>();
            if (source != null)
                foreach (Point2 item in source)
                    if (!result.Any(existing => Math.Abs(existing.X - item.X) <= 1e-12 && Math.Abs(existing.Y - item.Y) <= 1e-12)) result.Add(item);
            return new ReadOnlyCollection<Point2>(result);
        }

        /// <summary>
        /// Because the center is seeded first, a supplied point within 1e-12 of the center is
        /// dropped here but still appears in AnchorPoints.
        /// </summary>
        private static IReadOnlyList<Point2> ReadPoints(Rect2 extents, IEnumerable<Point2> source)
        {
            var result = new List<Point2> { new Point2(extents.X + extents.Width / 2d, extents.Y + extents.Height / 2d) };
            if (source != null)
                foreach (Point2 item in source)
                    if (!result.Any(existing => Math.Abs(existing.X - item.X) <= 1e-12 && Math.Abs(existing.Y - item.Y) <= 1e-12)) result.Add(item);
            return new ReadOnlyCollection<Point2>(result);
        }
    }

    /// <summary>带稳定身份和包含探针点的关联实体。</summary>
    public sealed class AssociatedEntity
    {
        /// <summary>创建带稳定身份的关联实体，拒绝空身份、负索引和缺少关联探针的实体。</summary>
        public AssociatedEntity(string id, int index, IReadOnlyList<Point2> containmentPoints)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException(StringTable.GetString370(), StringTable.GetString365());
            if (index < 0) throw new ArgumentOutOfRangeException(StringTable.GetString366());
            if (containmentPoints == null || containmentPoints.Count == 0) throw new ArgumentException(StringTable.GetString371(), StringTable.GetString372());
            Id = id;
            Index = index;
            // Copies into a new list behind a read-only wrapper, so later changes to the caller's
            // list do not show through. Unlike text probes, these points are not deduplicated.
            ContainmentPoints = new ReadOnlyCollection<Point2>(new List<Point2>(containmentPoints));
        }

        public string Id { get; private set; }

        public int Index { get; private set; }

        public IReadOnlyList<Point2> ContainmentPoints { get; private set; }
    }

    /// <summary>封闭边界与关联实体的对应关系。</summary>
    public sealed class AssociatedEntityAssignment
    {
        /// <summary>
        /// Stores both arguments without any checks.
        /// </summary>
        internal AssociatedEntityAssignment(string boundaryId, AssociatedEntity entity) { BoundaryId = boundaryId; Entity = entity; }

        public string BoundaryId { get; private set; }

        public AssociatedEntity Entity { get; private set; }
    }

    /// <summary>封闭边界与关联文字的对应关系。</summary>
    public sealed class AssociatedTextAssignment
    {
        internal AssociatedTextAssignment(string boundaryId, AssociatedText text) { BoundaryId = boundaryId; Text = text; }

        public string BoundaryId { get; private set; }

        public AssociatedText Text { get; private set; }
    }
}
