/*
 * Links AutoCAD dimension entities to the part whose closed polyline boundary contains every one
 * of the dimension's defining points. SplitDimensions separates dimensions from the other selected
 * ids and fills a caller-owned set, which AssociateDimensions later reads along with the part read
 * results. AssociateDimensions builds boundary tests from each result's closed polylines and
 * collects the XY points of each dimension. It passes both to AssignmentResolver, then adds each
 * matched dimension to that part's source objects and reports selected dimensions that stayed
 * unattached. AssignmentResolver keeps a match only when exactly one distinct boundary id contains
 * all of an entity's points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using TortaRia.RecNest.Cad;
using TortaRia.RecNest.Geometry;

namespace AcadInterop
{
    internal static class BoundaryAssociator
    {
        /// <summary>
        /// Opens each id for read in the caller's transaction, so a transaction must already be
        /// open. Dimensions go into the shared set, where repeated ids collapse. All other ids are
        /// returned in input order.
        /// </summary>
        internal static ObjectId[] SplitDimensions(IEnumerable<ObjectId> selectedIds, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ISet<ObjectId> dimensionIds)
        {
            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in selectedIds)
            {
                if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Dimension)
                    dimensionIds.Add(id);
                else
                    ids.Add(id);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Updates the entries of results in place through WithSourceObjects. With
        /// scanAllDimensions, every model-space dimension is also tried, but only ids from
        /// dimensionIds are counted in the unattached report.
        /// </summary>
        internal static void AssociateDimensions(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ISet<ObjectId> dimensionIds, IList<PartReadResult> results, bool scanAllDimensions, double resolvedPointTolerance, Action<string> info)
        {
            // With no selected dimensions and no scan requested, there is nothing to assign.
            if (dimensionIds.Count == 0 && !scanAllDimensions)
                return;
            List<BoundaryCandidate> boundaries = new List<BoundaryCandidate>();
            for (int resultIndex = 0; resultIndex < results.Count; resultIndex++)
            {
                // A result whose source identity is not a PartSource gives no boundaries and so
                // can never receive a dimension.
                PartSource source = results[resultIndex].SourceIdentity as PartSource;
                if (source == null)
                    continue;
                foreach (ObjectId id in source.GeometryObjectIds)
                {
                    Autodesk.AutoCAD.DatabaseServices.Entity entity = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    // Only lightweight and 2D polylines can become boundaries; any other geometry
                    // of the part is ignored.
                    if (!(entity is Autodesk.AutoCAD.DatabaseServices.Polyline || entity is Autodesk.AutoCAD.DatabaseServices.Polyline2d))
                        continue;
                    BulgedPolygonClearance boundary = TryReadPolyline(entity, transaction);
                    if (boundary != null)
                        boundaries.Add(new BoundaryCandidate(resultIndex.ToString(CultureInfo.InvariantCulture), contains: point => boundary.IsWithinClearance(point, resolvedPointTolerance)));
                }
            }
            HashSet<ObjectId> unresolvedDimensions = new HashSet<ObjectId>(dimensionIds);
            // The model-space scan is skipped when there are no boundaries, because no dimension
            // could be assigned anyway.
            if (scanAllDimensions && boundaries.Count > 0)
            {
                Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (ObjectId id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                {
                    if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Dimension)
                        unresolvedDimensions.Add(id);
                }
            }
            List<AssociatedEntity> dimensions = new List<AssociatedEntity>();
            Dictionary<string, ObjectId> dimensionIdsById = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            // Ordering by the handle string with ordinal comparison makes the order, and so each
            // AssociatedEntity index, independent of hash set order. The order is textual, not
            // numeric: "1F" sorts before "2".
            foreach (ObjectId id in unresolvedDimensions.OrderBy(item => item.Handle.ToString(), StringComparer.Ordinal))
            {
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Dimension dimension = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Dimension;
                    IReadOnlyList<Point2> containmentPoints;
                    // Dimension types without a point rule, or with non-finite coordinates, are
                    // skipped and stay unattached.
                    if (dimension == null || !TryGetDimensionPoints(dimension, out containmentPoints)) continue;
                    // Handles are unique in a database and the ids come from a set, so the Add on
                    // the next line does not meet duplicate keys.
                    string dimensionId = id.Handle.ToString();
                    dimensionIdsById.Add(dimensionId, id);
                    // The index is the entity's position among the dimensions accepted so far, not
                    // among all the ids tried.
                    dimensions.Add(new AssociatedEntity(dimensionId, dimensions.Count, containmentPoints));
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            IReadOnlyList<AssociatedEntityAssignment> representativeAssignments = AssignmentResolver.ResolveAssignments(boundaries, dimensions);
            HashSet<ObjectId> attachedIds = new HashSet<ObjectId>();
            foreach (IGrouping<string, AssociatedEntityAssignment> partAssignments in representativeAssignments.GroupBy(assignment => assignment.BoundaryId, StringComparer.Ordinal))
            {
                int resultIndex = int.Parse(partAssignments.Key, CultureInfo.InvariantCulture);
                PartReadResult result = results[resultIndex];
                PartSource source = (PartSource)result.SourceIdentity;
                ObjectId[] associatedIds = partAssignments.Select(assignment => dimensionIdsById[assignment.Entity.Id]).ToArray();
                // Keeps the part's existing object ids first and appends its dimensions; Distinct
                // drops any id that is already present.
                result.WithSourceObjects(source.ObjectIds.Concat(associatedIds).Distinct().ToArray());
                attachedIds.UnionWith(associatedIds);
            }
            // Only explicitly selected dimensions are checked, so dimensions found by the
            // model-space scan are never reported.
            ObjectId[] unattached = dimensionIds.Where(id => !attachedIds.Contains(id)).OrderBy(id => id.Handle.ToString(), StringComparer.Ordinal).ToArray();
            // Lists at most eight handles: with 10 unattached, the message shows the count 10,
            // eight handles and then ", ...)".
            if (unattached.Length != 0 && info != null) info("Dimension unattached: " + unattached.Length + " (" + string.Join(", ", unattached.Take(8).Select(id => id.Handle.ToString())) + (unattached.Length > 8 ? ", ...)" : ")"));
        }

        /// <summary>
        /// Returns null for open polylines, for 2D polylines that are not simple (fit or spline
        /// types), and for any other entity.
        /// </summary>
        private static BulgedPolygonClearance TryReadPolyline(Autodesk.AutoCAD.DatabaseServices.Entity entity, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            List<Point2> points = new List<Point2>();
            List<double> bulges = new List<double>();
            var polyline = entity as Autodesk.AutoCAD.DatabaseServices.Polyline;
            var polyline2d = entity as Autodesk.AutoCAD.DatabaseServices.Polyline2d;
            double normalZ;
            if (polyline != null && polyline.Closed)
            {
                normalZ = polyline.Normal.Z;
                for (int index = 0; index < polyline.NumberOfVertices; index++)
                {
                    Autodesk.AutoCAD.Geometry.Point3d point = polyline.GetPoint3dAt(index);
                    points.Add(new Point2(point.X, point.Y));
                    // Bulge is defined in the entity's own plane. When the normal points down
                    // (negative Z), the sign is flipped so that arcs bend to the correct side when
                    // the points are read as world XY.
                    bulges.Add(polyline.GetBulgeAt(index) * Math.Sign(normalZ));
                }
            }
            else if (polyline2d != null && polyline2d.Closed && polyline2d.PolyType == Autodesk.AutoCAD.DatabaseServices.Poly2dType.SimplePoly)
            {
                normalZ = polyline2d.Normal.Z;
                foreach (ObjectId vertexId in polyline2d)
                {
                    var vertex = transaction.GetObject(vertexId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Vertex2d;
                    // Children that are not Vertex2d are skipped, so they add neither a point nor
                    // a bulge.
                    if (vertex == null) continue;
                    Autodesk.AutoCAD.Geometry.Point3d point = polyline2d.VertexPosition(vertex);
                    points.Add(new Point2(point.X, point.Y));
                    bulges.Add(vertex.Bulge * Math.Sign(normalZ));
                }
            }
            else
            {
                return null;
            }
            // Needs at least two points and a normal that is not lying in the XY plane. A tilted
            // plane is accepted only if all bulges are zero, because an arc seen from a tilted
            // plane is not circular in XY. For example, normal Z 0.5 with all-zero bulges passes,
            // but one bulge of 0.3 gives null.
            return points.Count >= 2 && Math.Abs(normalZ) >= 1e-10 && (Math.Abs(normalZ) >= 0.9999999999 || !bulges.Any(value => value != 0)) ? new BulgedPolygonClearance(points, bulges) : null;
        }

        /// <summary>
        /// Chooses defining points by dimension subtype and keeps only X and Y, dropping Z. Returns
        /// false with points null for unlisted types or when any coordinate is NaN or infinite.
        /// </summary>
        internal static bool TryGetDimensionPoints(Autodesk.AutoCAD.DatabaseServices.Dimension dimension, out IReadOnlyList<Point2> points)
        {
            Autodesk.AutoCAD.Geometry.Point3d[] source = null;
            var rotated = dimension as Autodesk.AutoCAD.DatabaseServices.RotatedDimension;
            var aligned = dimension as Autodesk.AutoCAD.DatabaseServices.AlignedDimension;
            var radial = dimension as Autodesk.AutoCAD.DatabaseServices.RadialDimension;
            var radialLarge = dimension as Autodesk.AutoCAD.DatabaseServices.RadialDimensionLarge;
            var diametric = dimension as Autodesk.AutoCAD.DatabaseServices.DiametricDimension;
            var ordinate = dimension as Autodesk.AutoCAD.DatabaseServices.OrdinateDimension;
            var angular3 = dimension as Autodesk.AutoCAD.DatabaseServices.Point3AngularDimension;
            var angular2 = dimension as Autodesk.AutoCAD.DatabaseServices.LineAngularDimension2;
            var arc = dimension as Autodesk.AutoCAD.DatabaseServices.ArcDimension;
            // For example, a rotated dimension measured between (0,0) and (10,0) gives two points,
            // and both must lie within the same boundary.
            if (rotated != null) source = new[] { rotated.XLine1Point, rotated.XLine2Point };
            else if (aligned != null) source = new[] { aligned.XLine1Point, aligned.XLine2Point };
            else if (radial != null) source = new[] { radial.Center, radial.ChordPoint };
            else if (radialLarge != null) source = new[] { radialLarge.Center, radialLarge.ChordPoint };
            else if (diametric != null) source = new[] { diametric.ChordPoint, diametric.FarChordPoint };
            else if (ordinate != null) source = new[] { ordinate.DefiningPoint };
            else if (angular3 != null) source = new[] { angular3.CenterPoint, angular3.XLine1Point, angular3.XLine2Point };
            else if (angular2 != null) source = new[] { angular2.XLine1Start, angular2.XLine1End, angular2.XLine2Start, angular2.XLine2End };
            else if (arc != null) source = new[] { arc.CenterPoint, arc.XLine1Point, arc.XLine2Point };
            points = null;
            if (source == null || source.Any(point => double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y))) return false;
            points = Array.AsReadOnly(source.Select(point => new Point2(point.X, point.Y)).ToArray());
            return true;
        }
    }

    /// <summary>
    /// Pairs a boundary id with a containment test, so that polyline clearance checks and polygon
    /// regions can share one resolver.
    /// </summary>
    internal sealed class BoundaryCandidate
    {
        private readonly string id;
        private readonly Func<Point2, bool> contains;
        internal BoundaryCandidate(string id, Func<Point2, bool> contains) { this.id = id; this.contains = contains; }
        internal string Id { get { return id; } }
        internal Func<Point2, bool> Contains { get { return contains; } }
    }

    internal static class AssignmentResolver
    {
        /// <summary>
        /// Assigns each distinct associated entity to the only boundary that contains all of its points. Entities that lie
        /// in no boundary or in more than one boundary stay unassigned.
        /// </summary>
        internal static IReadOnlyList<AssociatedEntityAssignment> ResolveFromBoundaries(
            IReadOnlyList<AssociatedBoundary> boundaries,
            IReadOnlyList<AssociatedEntity> entities,
            double pointTolerance)
        {
            if (boundaries == null) throw new ArgumentNullException("boundaries");
            if (entities == null) throw new ArgumentNullException("entities");
            // Zero tolerance is allowed; negative, NaN or infinite values are rejected before any
            // boundary is built.
            if (double.IsNaN(pointTolerance) || double.IsInfinity(pointTolerance) || pointTolerance < 0)
                throw new ArgumentOutOfRangeException("pointTolerance");
            List<BoundaryCandidate> simpleBoundaries = new List<BoundaryCandidate>();
            foreach (AssociatedBoundary boundary in boundaries)
            {
                SimplePolygonRegion region; string issue;
                // Boundaries that cannot form a simple polygon region are dropped silently, and
                // the issue text is not used.
                if (SimplePolygonRegion.TryCreate(boundary.Boundary, pointTolerance, out region, out issue))
                    simpleBoundaries.Add(new BoundaryCandidate(boundary.Id, point => region.Contains(point, pointTolerance)));
            }
            return ResolveAssignments(simpleBoundaries, entities);
        }

        /// <summary>
        /// Output follows the order in which each distinct entity id first appears. An entity with
        /// no containment points satisfies All for every boundary, so it is assigned only if
        /// exactly one distinct boundary id exists.
        /// </summary>
        internal static IReadOnlyList<AssociatedEntityAssignment> ResolveAssignments(IReadOnlyList<BoundaryCandidate> boundaries, IReadOnlyList<AssociatedEntity> entities)
        {
            List<AssociatedEntityAssignment> assignments = new List<AssociatedEntityAssignment>();
            // Entities that share an Id are reduced to the first one, and the points of later
            // duplicates are never tested.
            foreach (AssociatedEntity entity in entities.GroupBy(item => item.Id, StringComparer.Ordinal).Select(group => group.First()))
            {
                // Take(2) stops once a second distinct boundary matches, because two matches
                // already make the entity ambiguous. Matches on "0", "0", "3" give two ids and no
                // assignment, while "0", "0" alone assigns the entity to "0".
                string[] representativeIds = boundaries
                    .Where(boundary => entity.ContainmentPoints.All(boundary.Contains))
                    .Select(boundary => boundary.Id)
                    .Distinct(StringComparer.Ordinal)
                    .Take(2)
                    .ToArray();
                if (representativeIds.Length == 1)
                    assignments.Add(new AssociatedEntityAssignment(representativeIds[0], entity));
            }
            return assignments.AsReadOnly();
        }
    }
}
