/*
 * Validates a simple polygon and answers, within a tolerance, whether points and axis-aligned
 * rectangles lie inside it. TryCreate first cleans the input: it merges near-duplicate and
 * collinear vertices, rejects self-intersection or near-zero area, and orients the points
 * counter-clockwise. The private constructor then picks a strategy: a bounds comparison for an
 * axis-aligned rectangle, a ConvexPolygon for convex outlines, or edge and ray tests for concave
 * ones. Concave rectangle tests and all candidate-origin lists are memoized in bounded,
 * lock-guarded caches. TryOffsetInward shrinks the outline through Clipper2 and re-validates the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Clipper2Lib;
using TortaRia.RecNest.Packing;
namespace TortaRia.RecNest.Geometry { public sealed class SimplePolygonRegion {
    /// <summary>
    /// axisAlignedBounds is non-null only for a four-vertex axis-aligned rectangle; convex is null
    /// when ConvexPolygon.TryCreate rejects the points; cachedOriginPoints sums the list sizes held
    /// in originCache so that cache can be capped by total points.
    /// </summary>
    private readonly ReadOnlyCollection<Point2> points; private readonly ConvexPolygon convex; private readonly Rect2 axisAlignedBounds; private int cachedOriginPoints;
    /// <summary>
    /// Keyed by all seven FeasibleRectangleOrigins arguments, so any change in window or tolerance
    /// is a separate entry.
    /// </summary>
    private readonly Dictionary<Tuple<double,double,double,double,double,double,double>,IReadOnlyList<Point2>> originCache=new Dictionary<Tuple<double,double,double,double,double,double,double>,IReadOnlyList<Point2>>();
    /// <summary>
    /// rectangleCacheOrder records insertion order so the oldest rectangle result can be evicted
    /// once 4096 entries are held.
    /// </summary>
    private readonly Dictionary<Tuple<double,double,double,double,double>,bool> rectangleCache=new Dictionary<Tuple<double,double,double,double,double>,bool>(); private readonly Queue<Tuple<double,double,double,double,double>> rectangleCacheOrder=new Queue<Tuple<double,double,double,double,double>>();
    /// <summary>
    /// A region counts as a rectangle when each of the four edges keeps X or Y constant. For
    /// example, (0,0),(4,0),(4,2),(0,2) passes and gets bounds (0,0,4,2).
    /// </summary>
    private SimplePolygonRegion(IReadOnlyList<Point2> source){points=new ReadOnlyCollection<Point2>(new List<Point2>(source));Area=Math.Abs(SignedArea(source));string convexReason;ConvexPolygon.TryCreate(points,1e-9,out convex,out convexReason);bool rect=source.Count==4 && source.Select((p,i)=>p.X==source[(i+1)%4].X || p.Y==source[(i+1)%4].Y).All(v=>v);if(rect){double minX=source.Min(p=>p.X),minY=source.Min(p=>p.Y);axisAlignedBounds=new Rect2(minX,minY,source.Max(p=>p.X)-minX,source.Max(p=>p.Y)-minY);}}
    /// <summary>
    /// Area is the absolute shoelace value, so it is never negative.
    /// </summary>
    public IReadOnlyList<Point2> Points{get{return points;}} public double Area{get;private set;}
    /// <summary>
    /// Consecutive points within tolerance collapse to one, and a closing point equal to the first
    /// is dropped. For example, (0,0),(1,0),(2,0),(2,2),(0,2),(0,0) becomes four vertices once
    /// (1,0) is removed as collinear. A negative signed area means clockwise order, so the list is
    /// reversed.
    /// </summary>
    public static bool TryCreate(IReadOnlyList<Point2> source,double tolerance,out SimplePolygonRegion region,out string reason){region=null;reason=null;if(source==null||source.Count<3||!Finite(tolerance)||tolerance<0){reason="Polygon needs at least three points.";return false;} List<Point2> p=new List<Point2>();for(int i=0;i<source.Count;i++){NestingSearchScope.Checkpoint("SimplePolygonRegion");if(!Finite(source[i].X)||!Finite(source[i].Y)){reason="Polygon coordinates must be finite.";return false;} if(p.Count==0||Distance(p[p.Count-1],source[i])>tolerance)p.Add(source[i]);} if(p.Count>1&&Distance(p[0],p[p.Count-1])<=tolerance)p.RemoveAt(p.Count-1);RemoveCollinear(p,tolerance);if(p.Count<3){reason="Polygon area must be positive.";return false;} if(SelfIntersects(p,tolerance)){reason="Polygon self-intersects.";return false;} double area=SignedArea(p);if(!Finite(area)||Math.Abs(area)<=tolerance*tolerance){reason="Polygon area must be positive.";return false;} if(area<0)p.Reverse();region=new SimplePolygonRegion(p);return true;}
    /// <summary>
    /// A zero distance returns this same instance rather than a copy.
    /// </summary>
    public bool TryOffsetInward(double distance,double tolerance,out SimplePolygonRegion region,out string reason){region=null;reason=null;if(!Finite(distance)||distance<0||!Finite(tolerance)||tolerance<0){reason="Offset distance and tolerance must be finite and non-negative.";return false;} if(distance==0){region=this;return true;}
        // Clipper2 works on integer coordinates, so the points are scaled up before offsetting and
        // divided back afterwards.
        double scale=ScaleFor(points,tolerance);
        var source=new Paths64();source.Add(ToPath(points,scale));
        // A negative delta shrinks the outline using miter joins with limit 2. A concave outline
        // can split into several pieces, and only the largest-area piece is kept.
        var offset=Clipper.InflatePaths(source,-distance*scale,JoinType.Miter,EndType.Polygon,2.0,0)
            .Where(path=>path.Count>=3).OrderByDescending(path=>Math.Abs(Clipper.Area(path))).FirstOrDefault();
        if(offset==null){reason="Offset polygon collapsed.";return false;}
        var local=offset.Select(p=>new Point2(p.X/scale,p.Y/scale)).ToArray();
        // On failure, TryCreate's specific reason is overwritten with the collapse message.
        if(!TryCreate(local,tolerance,out region,out reason))return FailOffset(ref reason);
        return true;}
    /// <summary>
    /// Points within tolerance of any edge count as inside before the even-odd ray test runs.
    /// </summary>
    public bool Contains(Point2 point,double tolerance){NestingSearchScope.Checkpoint("SimplePolygonRegion");for(int i=0;i<points.Count;i++)if(OnSegment(points[i],points[(i+1)%points.Count],point,tolerance))return true; return RayInside(point);} 
    /// <summary>
    /// The straddle test uses strict "&gt;" on both ends, so a vertex on the ray's Y is counted
    /// once, and the division cannot be by zero.
    /// </summary>
    private bool RayInside(Point2 point){bool inside=false;for(int i=0,j=points.Count-1;i<points.Count;j=i++)if((points[i].Y>point.Y)!=(points[j].Y>point.Y) && point.X<(points[j].X-points[i].X)*(point.Y-points[i].Y)/(points[j].Y-points[i].Y)+points[i].X)inside=!inside;return inside;}
    /// <summary>
    /// This is a conservative test that compares each edge's bounding box against the rectangle
    /// grown by tolerance. Any overlap reports "not clear", even if the edge itself misses the
    /// rectangle.
    /// </summary>
    private bool ClearOfEdges(Rect2 rectangle,double tolerance){double left=rectangle.X-tolerance,right=rectangle.X+rectangle.Width+tolerance,bottom=rectangle.Y-tolerance,top=rectangle.Y+rectangle.Height+tolerance;for(int i=0;i<points.Count;i++){var a=points[i];var b=points[(i+1)%points.Count];if(Math.Max(a.X,b.X)>=left&&Math.Min(a.X,b.X)<=right&&Math.Max(a.Y,b.Y)>=bottom&&Math.Min(a.Y,b.Y)<=top)return false;}return true;}
    /// <summary>
    /// Rectangle regions compare bounds, convex ones delegate, and concave ones use the cache. The
    /// lock is released while computing, so two threads may compute the same key; the ContainsKey
    /// check stops a duplicate Add, and the queue stays in step because keys are enqueued only when
    /// added.
    /// </summary>
    public bool Contains(Rect2 rectangle,double tolerance){if(axisAlignedBounds!=null){if(rectangle==null)throw new ArgumentNullException("rectangle");return ContainsRectangle(rectangle.X,rectangle.Y,rectangle.Width,rectangle.Height,tolerance);}if(convex!=null)return convex.Contains(rectangle,tolerance);var key=Tuple.Create(rectangle.X,rectangle.Y,rectangle.Width,rectangle.Height,tolerance);bool value;lock(rectangleCache)if(rectangleCache.TryGetValue(key,out value))return value;value=ContainsConcaveRectangle(rectangle,tolerance);lock(rectangleCache){if(!rectangleCache.ContainsKey(key)){if(rectangleCache.Count>=4096)rectangleCache.Remove(rectangleCacheOrder.Dequeue());rectangleCache.Add(key,value);rectangleCacheOrder.Enqueue(key);}}return value;}
    /// <summary>
    /// Non-finite or non-positive sizes, or an x+width that overflows, fall back to the general
    /// tests. For example, with bounds (0,0,100,50) and tolerance 0.01, a rectangle at x=60 with
    /// width 40.005 reaches 100.005, which is at most 100.01, so it fits.
    /// </summary>
    internal bool ContainsRectangle(double x,double y,double width,double height,double tolerance){if(axisAlignedBounds==null)return Contains(new Rect2(x,y,width,height),tolerance);if(!Finite(tolerance)||tolerance<0)throw new ArgumentOutOfRangeException("tolerance");if(!Finite(x)||!Finite(y)||!Finite(width)||!Finite(height)||width<=0||height<=0||!Finite(x+width)||!Finite(y+height)){var general=new Rect2(x,y,width,height);return convex!=null?convex.Contains(general,tolerance):ContainsConcaveRectangle(general,tolerance);}return x>=axisAlignedBounds.X-tolerance&&y>=axisAlignedBounds.Y-tolerance&&x+width<=axisAlignedBounds.X+axisAlignedBounds.Width+tolerance&&y+height<=axisAlignedBounds.Y+axisAlignedBounds.Height+tolerance;}
    /// <summary>
    /// With no edge nearby, the rectangle lies wholly inside or wholly outside, so corner ray tests
    /// decide. Otherwise every corner must be inside and no edges may properly cross. A polygon
    /// vertex or edge midpoint strictly inside the rectangle also rejects it, which catches notches
    /// that only touch the rectangle's boundary.
    /// </summary>
    private bool ContainsConcaveRectangle(Rect2 rectangle,double tolerance){NestingSearchScope.Checkpoint("SimplePolygonRegion");if(ClearOfEdges(rectangle,tolerance)){for(int corner=0;corner<rectangle.Corners.Count;corner++)if(!RayInside(rectangle.Corners[corner]))return false;return true;}for(int corner=0;corner<rectangle.Corners.Count;corner++)if(!Contains(rectangle.Corners[corner],tolerance))return false;var rect=rectangle.Corners.ToArray();for(int i=0;i<4;i++)for(int j=0;j<points.Count;j++)if(ProperIntersection(rect[i],rect[(i+1)%4],points[j],points[(j+1)%points.Count],tolerance))return false;for(int i=0;i<points.Count;i++){var p=points[i];var q=points[(i+1)%points.Count];if(InsideRectangle(p,rectangle,tolerance)||InsideRectangle(new Point2((p.X+q.X)/2,(p.Y+q.Y)/2),rectangle,tolerance))return false;}return true;}
    /// <summary>
    /// The interior is shrunk by tolerance, so points on or near the rectangle's border do not
    /// count.
    /// </summary>
    private static bool InsideRectangle(Point2 point,Rect2 rectangle,double tolerance){return point.X>rectangle.X+tolerance&&point.X<rectangle.X+rectangle.Width-tolerance&&point.Y>rectangle.Y+tolerance&&point.Y<rectangle.Y+rectangle.Height-tolerance;}
    public IReadOnlyList<Point2> FeasibleRectangleOrigins(double width,double height,double minimumX,double minimumY,double maximumX,double maximumY,double tolerance){var key=Tuple.Create(width,height,minimumX,minimumY,maximumX,maximumY,tolerance);IReadOnlyList<Point2> value;
        lock(originCache)if(originCache.TryGetValue(key,out value))return value;
        value=FindRectangleOrigins(width,height,minimumX,minimumY,maximumX,maximumY,tolerance);
        // The cache is checked again after computing, so a list another thread stored is returned
        // instead. The cache stops growing at 64 entries or 8192 points and never evicts.
        lock(originCache){IReadOnlyList<Point2> cached;if(originCache.TryGetValue(key,out cached))return cached;if(originCache.Count<64 && cachedOriginPoints+value.Count<=8192){originCache.Add(key,value);cachedOriginPoints+=value.Count;}}
        return value;}
    private IReadOnlyList<Point2> FindRectangleOrigins(double width,double height,double minimumX,double minimumY,double maximumX,double maximumY,double tolerance){if(convex!=null)return convex.FeasibleRectangleOrigins(width,height,minimumX,minimumY,maximumX,maximumY,tolerance);
        // Each vertex yields four candidate origins that put a rectangle corner on it. For
        // example, vertex (10,5) with width 4 and height 2 gives (10,5), (6,5), (10,3) and (6,3).
        var result=new List<Point2>();foreach(Point2 point in points){NestingSearchScope.Checkpoint("SimplePolygonRegion");Add(result,point.X,point.Y,width,height,minimumX,minimumY,maximumX,maximumY,tolerance);Add(result,point.X-width,point.Y,width,height,minimumX,minimumY,maximumX,maximumY,tolerance);Add(result,point.X,point.Y-height,width,height,minimumX,minimumY,maximumX,maximumY,tolerance);Add(result,point.X-width,point.Y-height,width,height,minimumX,minimumY,maximumX,maximumY,tolerance);}return new ReadOnlyCollection<Point2>(result);}
    /// <summary>
    /// The min/max window limits the origin only, not the far corner. Candidates within tolerance
    /// on both axes of one already kept are skipped.
    /// </summary>
    private void Add(IList<Point2> result,double x,double y,double width,double height,double minX,double minY,double maxX,double maxY,double tolerance){if(x<minX-tolerance||y<minY-tolerance||x>maxX+tolerance||y>maxY+tolerance)return;if(!Contains(new Rect2(x,y,width,height),tolerance))return;if(!result.Any(p=>Math.Abs(p.X-x)<=tolerance&&Math.Abs(p.Y-y)<=tolerance))result.Add(new Point2(x,y));}
        private static bool FailOffset(ref string reason){reason="Offset polygon collapsed.";return false;}
    private static Path64 ToPath(IReadOnlyList<Point2> source,double scale){var result=new Path64(source.Count);for(int i=0;i<source.Count;i++)result.Add(new Point64(source[i].X*scale,source[i].Y*scale));return result;}
    /// <summary>
    /// The scale is clamped to between 1000 and 1e6. For example, tolerance 1e-3 with maximum
    /// coordinate 500 gives 1/max(1e-3, 5e-10) = 1000; tolerance 0 gives 1e12, which is clamped to
    /// 1e6.
    /// </summary>
    private static double ScaleFor(IReadOnlyList<Point2> source,double tolerance){double m=1;for(int i=0;i<source.Count;i++)m=Math.Max(m,Math.Max(Math.Abs(source[i].X),Math.Abs(source[i].Y)));return Math.Min(1000000,Math.Max(1000,1/Math.Max(tolerance,m*1e-12)));}
    /// <summary>
    /// One vertex is removed per pass, then the scan restarts. A vertex goes only if it lies near
    /// the line from its neighbours and between them, so a spike that doubles back is kept.
    /// </summary>
    private static void RemoveCollinear(List<Point2> values,double tolerance){bool removed; do{removed=false;for(int i=0;i<values.Count&&values.Count>=3;i++){NestingSearchScope.Checkpoint("SimplePolygonRegion");var p=values[(i+values.Count-1)%values.Count];var c=values[i];var n=values[(i+1)%values.Count];if(Math.Abs(Cross(p,c,n))<=tolerance*Math.Max(1,Distance(p,n)) && OnSegment(p,n,c,tolerance)){values.RemoveAt(i);removed=true;break;}}}while(removed);}
    /// <summary>
    /// Adjacent edges share a vertex and are skipped. Any other touch, including an endpoint on an
    /// edge, counts as self-intersection.
    /// </summary>
    private static bool SelfIntersects(IReadOnlyList<Point2> p,double tolerance){for(int i=0;i<p.Count;i++)for(int j=i+1;j<p.Count;j++){NestingSearchScope.Checkpoint("SimplePolygonRegion");int ni=(i+1)%p.Count,nj=(j+1)%p.Count;if(i!=j&&ni!=j&&nj!=i&&SegmentsIntersect(p[i],p[ni],p[j],p[nj],tolerance))return true;}return false;}
    /// <summary>
    /// Each endpoint must sit beyond t on opposite sides of the other segment; t is compared with
    /// raw cross products, so touching or collinear overlap is not a crossing.
    /// </summary>
    private static bool ProperIntersection(Point2 a,Point2 b,Point2 c,Point2 d,double t){double x=Cross(a,b,c),y=Cross(a,b,d),z=Cross(c,d,a),w=Cross(c,d,b);return ((x>t&&y<-t)||(x<-t&&y>t))&&((z>t&&w<-t)||(z<-t&&w>t));}
    private static bool SegmentsIntersect(Point2 a,Point2 b,Point2 c,Point2 d,double t){if(ProperIntersection(a,b,c,d,t))return true;return OnSegment(a,b,c,t)||OnSegment(a,b,d,t)||OnSegment(c,d,a,t)||OnSegment(c,d,b,t);}
    /// <summary>
    /// Dividing the cross product by the length gives distance from the line, so the bound
    /// t*max(1,|ab|) keeps that distance within t for segments of length 1 or more.
    /// </summary>
    private static bool OnSegment(Point2 a,Point2 b,Point2 p,double t){return Math.Abs(Cross(a,b,p))<=t*Math.Max(1,Distance(a,b))&&p.X>=Math.Min(a.X,b.X)-t&&p.X<=Math.Max(a.X,b.X)+t&&p.Y>=Math.Min(a.Y,b.Y)-t&&p.Y<=Math.Max(a.Y,b.Y)+t;}
    /// <summary>
    /// The shoelace sum is positive for counter-clockwise order; the unit square
    /// (0,0),(1,0),(1,1),(0,1) sums to 2, giving area 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2> p){double area=0;for(int i=0;i<p.Count;i++)area+=p[i].X*p[(i+1)%p.Count].Y-p[(i+1)%p.Count].X*p[i].Y;return area/2;}
    /// <summary>
    /// The result is positive when c lies to the left of the direction from a to b.
    /// </summary>
    private static double Cross(Point2 a,Point2 b,Point2 c){return (b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);}
    private static double Distance(Point2 a,Point2 b){double dx=b.X-a.X,dy=b.Y-a.Y;return Math.Sqrt(dx*dx+dy*dy);}private static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
}}
