/*
 * Describes one piece of drawing geometry offered for grouping. It holds a source id, flags for
 * block reference and rotation, the points that must fall inside a parent outline for linking, and
 * an optional closed outline that lets it act as a parent. The constructor is private, so
 * instances come from three factories. Entity uses bounding-rectangle corners and no outline,
 * FromGeometry passes the caller's points through, and Closed uses one polygon for both roles.
 * Both lists are copied into read-only collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Strings;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad {
    public sealed class LinkedPartCandidate {
        private string sourceId;
        private bool isBlockReference;
        private bool canRotate;
        private IReadOnlyList<Point2> containmentPoints;
        private IReadOnlyList<Point2> boundary;

        private LinkedPartCandidate(string sourceId, bool blockReference, bool canRotate,
                                    IReadOnlyList<Point2> containmentPoints, IReadOnlyList<Point2> boundary) {
            if (string.IsNullOrEmpty(sourceId)) throw new ArgumentException(StringTable.GetString403(), StringTable.GetString401());
            // At least one containment point is required; the grouper's inside test treats an
            // empty list as inside any outline.
            if (containmentPoints == null || containmentPoints.Count == 0) {
                throw new ArgumentException(StringTable.GetString404(), StringTable.GetString372());
            }
            SourceId = sourceId;
            IsBlockReference = blockReference;
            CanRotate = canRotate;
            ContainmentPoints = new ReadOnlyCollection<Point2>(new List<Point2>(containmentPoints));
            // A null boundary stays null, and the grouper reads that as "cannot be a parent".
            Boundary = boundary == null ? null : new ReadOnlyCollection<Point2>(new List<Point2>(boundary));
        }

        public string SourceId { get { return this.sourceId; } private set { this.sourceId = value; } }
        public bool IsBlockReference { get { return this.isBlockReference; } private set { this.isBlockReference = value; } }
        public bool CanRotate { get { return this.canRotate; } private set { this.canRotate = value; } }
        public IReadOnlyList<Point2> ContainmentPoints { get { return this.containmentPoints; } private set { this.containmentPoints = value; } }
        public IReadOnlyList<Point2> Boundary { get { return this.boundary; } private set { this.boundary = value; } }

        /// <summary>
        /// Builds a candidate whose containment points are the corners of the
        /// given bounds; it has no boundary of its own.
        /// </summary>
        public static LinkedPartCandidate Entity(string sourceId, bool blockReference, bool canRotate, Rect2 bounds) {
            // Casting to object compares the reference directly, bypassing any == overload on
            // Rect2.
            if ((object)bounds == null) throw new ArgumentNullException(StringTable.GetString375());
            return new LinkedPartCandidate(sourceId, blockReference, canRotate, bounds.Corners, null);
        }

        public static LinkedPartCandidate FromGeometry(string sourceId, bool blockReference, bool canRotate,
                                                       IReadOnlyList<Point2> containmentPoints,
                                                       IReadOnlyList<Point2> closedBoundary) {
            return new LinkedPartCandidate(sourceId, blockReference, canRotate, containmentPoints, closedBoundary);
        }

        public static LinkedPartCandidate Closed(string sourceId, bool blockReference, bool canRotate,
                                                 params Point2[] boundary) {
            // Three points are the fewest that can enclose area. The same array becomes both
            // containment points and boundary, so the whole outline must lie in a parent for this
            // candidate to link.
            if (boundary == null || boundary.Length < 3) throw new ArgumentException(StringTable.GetString405(), StringTable.GetString368());
            return new LinkedPartCandidate(sourceId, blockReference, canRotate, boundary, boundary);
        }
    }
}
