/*
 * Holds a face's boundary edges and caches its signed area as the sum of each edge's area
 * contribution.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry;

internal sealed class Face
{
    internal Face(IReadOnlyList<FaceEdge> edges)
    {
        Edges = edges;
        Area = edges.Sum(edge => edge.SignedAreaContribution);
    }

    internal IReadOnlyList<FaceEdge> Edges { get; }
    internal double Area { get; }
}
