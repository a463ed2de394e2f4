/*
 * Places parts of one shared size onto boards as translated copies of a rectangular grid. For each
 * board, ComputeCells tries grid origins from Phases and keeps the one that fits the most cells,
 * and FindCells caches that result. Plan then fills free cells either in row-major order or, when
 * grain sources are given, in groups that repeat the parts' original grid arrangement.
 * TrySourceCells turns source bounds into integer column and row indices, which both Plan and
 * CountGrainAdjacency rely on.
 */
namespace TortaRia.RecNest.Packing;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TortaRia.RecNest.Geometry;

internal static class DirectionalGridPlanner {
    /// <summary>
    /// Per-board cache of computed cells, keyed by part width, height, process edge and spacing;
    /// boards are held weakly.
    /// </summary>
    private static readonly ConditionalWeakTable<NestingBoard, Dictionary<Tuple<double,double,double,double>,List<Cell>>> cellCaches = new();
	internal static NestingPlan Plan(
        IReadOnlyList<NestingPart> parts, IReadOnlyList<NestingBoard> boards,
        PackingOptions options, IReadOnlyList<GrainSource>? sources = null) {
        // Returns null when there are fewer than 4 or more than 512 parts, more than 64 boards, or
        // any part differs in size from the first by more than 0.01.
        if (parts.Count < 4 || parts.Count > 512 || boards.Count>64) return null;
        var width = parts[0].Width;
var height = parts[0].Height;
        const double align = 0.01;
        if (parts.Any(part =>
            Math.Abs(part.Width - width) > align || Math.Abs(part.Height - height) > align)) return null;
        var sourceCells = new Dictionary<string, Tuple<int,int>>();
        // With sources, there must be exactly one per part and they must form a regular grid;
        // sourceCells then maps each SourceId to its (column,row).
        if (sources != null && (sources.Count!=parts.Count||!TrySourceCells(sources,options.Spacing,out sourceCells))) return null;
        var sourceBounds = sources?.ToDictionary(source=>source.Part.SourceId,source=>source.SourceBounds);
        var remaining = parts.ToList();
        var placements = new List<Placement>();
        var cellCache = new Dictionary<string, List<Cell>>();
		int grainIndex = 0;
        for (int boardIndex = 0;
             boardIndex < boards.Count && remaining.Count > 0; boardIndex++) {
            NestingSearchScope.Checkpoint("DirectionalGridPlanner");
            var board = boards[boardIndex];
			// The key uses round-trip invariant formatting of the board size and polygon vertices,
			// so different boards with the same outline reuse one cell list within this call.
			string boundary=board.Width.ToString("R",CultureInfo.InvariantCulture)+"/"+board.Height.ToString("R",CultureInfo.InvariantCulture)+"/"+(board.UsablePolygon==null?"":string.Join(";",board.UsablePolygon.Points.Select(point=>point.X.ToString("R",CultureInfo.InvariantCulture)+","+point.Y.ToString("R",CultureInfo.InvariantCulture))));
			if(!cellCache.TryGetValue(boundary,out var cells)){cells=FindCells(board,width,height,options);cellCache[boundary]=cells;}
			// A fresh map per board keyed by (column,row); cells are removed only from this copy,
			// so the cached list stays intact.
			var free=cells.ToDictionary(cell=>Tuple.Create(cell.Column,cell.Row));
            while (free.Count > 0 && remaining.Count > 0) {
                NestingSearchScope.Checkpoint("DirectionalGridPlanner");
                var assignments = new List<Tuple<NestingPart, Cell>>();
                if (sources == null) {
                    // Without sources, parts take free cells lowest row first, then lowest column.
                    var ordered = ScopedSearchOrdering.ThenByScoped(
                        ScopedSearchOrdering.OrderByScoped(free.Values, cell => cell.Row, null),
                        cell => cell.Column, null).ToArray();
                    for (int index = 0;
                         index < Math.Min(remaining.Count,ordered.Length); index++)
                        assignments.Add(Tuple.Create(remaining[index], ordered[index]));
                } else {
					// Tries each translation that maps some remaining part's source cell onto some
					// free cell, skipping offsets already tried. A candidate holds every remaining
					// part whose shifted source cell is free. More parts wins; on equal size,
					// higher cohesion wins, counting occupied cells whose right or next-row
					// neighbour is also occupied, e.g. cells (0,0),(1,0),(0,1) score 2.
					int bestCohesion=-1;var attemptedOffsets=new HashSet<Tuple<int,int>>();
                    foreach (var seed in remaining)
                        foreach (var anchor in free.Values) {
                        NestingSearchScope.Checkpoint("DirectionalGridPlanner");
                            var source=sourceCells[seed.SourceId];var offset=Tuple.Create(anchor.Column-source.Item1,anchor.Row-source.Item2);if(!attemptedOffsets.Add(offset))continue;var candidate=new List<Tuple<NestingPart,Cell>>();
                            foreach(var part in remaining) {
                                NestingSearchScope.Checkpoint("DirectionalGridPlanner");var partCell=sourceCells[part.SourceId];Cell cell;
                                if(free.TryGetValue(Tuple.Create(partCell.Item1+offset.Item1,partCell.Item2+offset.Item2),out cell))candidate.Add(Tuple.Create(part,cell));
                            }
                            if(candidate.Count>=assignments.Count) {var occupied=new HashSet<Tuple<int,int>>(candidate.Select(item=>Tuple.Create(item.Item2.Column,item.Item2.Row)));var cohesion=occupied.Sum(cell=>(occupied.Contains(Tuple.Create(cell.Item1+1,cell.Item2))?1:0)+(occupied.Contains(Tuple.Create(cell.Item1,cell.Item2+1))?1:0));if(candidate.Count>assignments.Count||cohesion>bestCohesion){assignments=candidate;bestCohesion=cohesion;}}
						}
                }
                // When no remaining part fits a free cell, this board is done and the leftovers
                // move to the next board.
                if (assignments.Count == 0) break;
                var grainId="$GRID-GRAIN-"+(grainIndex++);
				// True only when every assigned cell's offset from the first assigned cell
				// matches, within 0.01, the offset between their source bounds, so the group is a
				// pure translation of the source layout. Only then are parts recreated carrying
				// this group's grain id.
				bool shiftedBounds=sourceBounds!=null&&assignments.All(item=>Math.Abs(item.Item2.X-assignments[0].Item2.X-sourceBounds[item.Item1.SourceId].X+sourceBounds[assignments[0].Item1.SourceId].X)<.01&&Math.Abs(item.Item2.Y-assignments[0].Item2.Y-sourceBounds[item.Item1.SourceId].Y+sourceBounds[assignments[0].Item1.SourceId].Y)<.01);
                foreach (var item in assignments) {
                    NestingSearchScope.Checkpoint("DirectionalGridPlanner");
                    var part = item.Item1; var cell = item.Item2;
                    var placedPart=!shiftedBounds?part:new NestingPart(part.SourceId,part.SourceIndex,part.Width,part.Height,part.CanRotate,grainId,part.Identifier);placements.Add(new Placement(placedPart, boardIndex,
                        cell.X, cell.Y, part.Width, part.Height, false));
                    // Removing both the part and its cell stops later rounds from reusing either;
                    // the next round gets a new grain id.
                    remaining.Remove(part);
                    free.Remove(Tuple.Create(cell.Column,cell.Row));
                }
            }
        }
        return new NestingPlan(placements, remaining);
    }
    /// <summary>
    /// Per board, counts unordered pairs of unrotated placements whose source cells are horizontal
    /// or vertical neighbours and that sit one pitch apart in the same direction. Example: source
    /// cells (0,0) and (1,0), width 100, spacing 5 count if right.X-left.X is 105±0.01 and the Y
    /// values match. Uses GrainOptimizer when sources do not form a grid.
    /// </summary>
    internal static int CountGrainAdjacency(NestingPlan plan,IReadOnlyList<GrainSource> sources,double spacing){
        Dictionary<string,Tuple<int,int>> cells;
		if(!TrySourceCells(sources,spacing,out cells))return GrainOptimizer.CountPreservedAdjacency(plan,sources,spacing);
        int score=0;foreach(var group in plan.Placements.GroupBy(placed=>placed.BoardIndex)){NestingSearchScope.Checkpoint("DirectionalGridPlanner");var items=group.ToArray();
            for(int first=0;first<items.Length;first++)for(int second=first+1;second<items.Length;second++){NestingSearchScope.Checkpoint("DirectionalGridPlanner");var left=items[first];var right=items[second];Tuple<int,int> leftCell,rightCell;if(!left.Rotated&&!right.Rotated&&cells.TryGetValue(left.Part.SourceId,out leftCell)&&cells.TryGetValue(right.Part.SourceId,out rightCell)){var dx=rightCell.Item1-leftCell.Item1;var dy=rightCell.Item2-leftCell.Item2;if(Math.Abs(dx)+Math.Abs(dy)==1&&Math.Abs(right.X-left.X-dx*(left.Width+spacing))<.01&&Math.Abs(right.Y-left.Y-dy*(left.Height+spacing))<.01)score++;}}}
        return score;}
	/// <summary>
	/// Fails on empty sources, any quantity other than 1, or sizes that differ by more than 0.01.
	/// </summary>
	private static bool TrySourceCells(IReadOnlyList<GrainSource> sources,double spacing,out Dictionary<string,Tuple<int,int>> cells){cells=new Dictionary<string,Tuple<int,int>>();if(sources.Count==0||sources.Any(source=>source.Quantity!=1))return false;
    var width=sources[0].Part.Width;var height=sources[0].Part.Height;const double align=0.01;if(sources.Any(source=>Math.Abs(source.Part.Width-width)>align||Math.Abs(source.Part.Height-height)>align))return false;
        var minX=sources.Min(source=>source.SourceBounds.X);var minY=sources.Min(source=>source.SourceBounds.Y);
        // The pitch on each axis is the smallest offset from the minimum coordinate that is above
        // the tolerance. If every source shares one coordinate, it is size plus spacing. Example:
        // X bounds 0, 105, 210 with width 100 give pitchX 105.
        var pitchX=sources.Select(source=>source.SourceBounds.X-minX).Where(value=>value>align).DefaultIfEmpty(width+spacing).Min();var pitchY=sources.Select(source=>source.SourceBounds.Y-minY).Where(value=>value>align).DefaultIfEmpty(height+spacing).Min();
		// Rejects pitches that would make parts overlap or leave a gap wider than
		// GrainLayout.AdjacencyGap(spacing).
		if(pitchX<width-align||pitchY<height-align||pitchX-width>GrainLayout.AdjacencyGap(spacing)+align||pitchY-height>GrainLayout.AdjacencyGap(spacing)+align)return false;
    foreach(var source in sources) {
        NestingSearchScope.Checkpoint("DirectionalGridPlanner");
        var columnValue=(source.SourceBounds.X-minX)/pitchX;var rowValue=(source.SourceBounds.Y-minY)/pitchY;
        // Each source must lie within 0.01 of a grid line, e.g. X 210 at pitch 105 gives column 2.
        // Repeated SourceIds fail, and the final check fails if two sources round to the same
        // cell.
        if(Math.Abs(columnValue-Math.Round(columnValue))*pitchX>align||Math.Abs(rowValue-Math.Round(rowValue))*pitchY>align||columnValue>int.MaxValue||rowValue>int.MaxValue||cells.ContainsKey(source.Part.SourceId))return false;cells.Add(source.Part.SourceId,Tuple.Create((int)Math.Round(columnValue),(int)Math.Round(rowValue)));}
        return cells.Values.Distinct().Count()==sources.Count;}
    /// <summary>
    /// Gives candidate grid start coordinates on one axis. Each is reduced into [edge, edge+pitch)
    /// by non-negative modulo and kept only if a cell starting there fits before the far edge.
    /// Example: edge 10, pitch 105, coordinate 230 gives (220 mod 105)+10 = 20.
    /// </summary>
    private static double[] Phases(NestingBoard board,double size,PackingOptions options,bool vertical){
        var pitch = size + options.Spacing;
        var edge = options.ProcessEdge;
        var extent = vertical ? board.Height : board.Width;
        var values = new SortedSet<double> { edge };
        Action<double> add=coordinate=>{var phase=((coordinate-edge)%pitch+pitch)%pitch+edge;if(phase+size<=extent-edge+1e-7)values.Add(Math.Round(phase,6));};
        // Phase that puts the grid flush with the far edge.
        add(extent-edge-size);
        // For each polygon vertex, adds phases where a cell starts at or just past the vertex, or
        // ends at or just before it.
        if(board.UsablePolygon!=null)foreach(var point in board.UsablePolygon.Points){NestingSearchScope.Checkpoint("DirectionalGridPlanner");double coordinate=vertical?point.Y:point.X;add(coordinate);add(coordinate+.001);add(coordinate-size);add(coordinate-size-.001);}
        var sorted = values.ToArray();
        // More than 40 phases are thinned to 40 evenly spaced ones that keep the first and last.
        if (sorted.Length <= 40) return sorted;
        return Enumerable.Range(0, 40).Select(index =>
            sorted[(int)Math.Round(index * (sorted.Length - 1) / 39.0)])
            .Distinct().ToArray();
    }
    /// <summary>
    /// The cells are computed outside the lock. If another thread stored a result in the meantime,
    /// that result is returned instead. The cache is cleared once it holds 32 entries.
    /// </summary>
    private static List<Cell> FindCells(NestingBoard board,double width,double height,PackingOptions options){
        var cache=cellCaches.GetValue(board,key=>new Dictionary<Tuple<double,double,double,double>,List<Cell>>());
        var key=Tuple.Create(width,height,options.ProcessEdge,options.Spacing);List<Cell> cells;
        lock(cache){if(cache.TryGetValue(key,out cells))return cells;}
        cells=ComputeCells(board,width,height,options);
        lock(cache){if(cache.TryGetValue(key,out var cached))return cached;if(cache.Count>=32)cache.Clear();cache.Add(key,cells);return cells;}
    }
    private static List<Cell> ComputeCells(NestingBoard board,double width,double height,PackingOptions options){
        // A board that would hold more than about 2048 cells yields no cells, so Plan places
        // nothing on it.
        if(board.Width/(width+options.Spacing)*board.Height/(height+options.Spacing)>2048)return new List<Cell>();
        var xs=Phases(board,width,options,false);var ys=Phases(board,height,options,true);
        var best=new List<Cell>();var bestExtent=double.PositiveInfinity;
        var score=0;var pitchX=width+options.Spacing;var pitchY=height+options.Spacing;
        foreach(var y in ys)foreach(var x in xs){NestingSearchScope.Checkpoint("DirectionalGridPlanner");if(score==0)NestingSearchScope.Report("DirectionalGridPlanner · grid translations",0,xs.Length*ys.Length);score++;
            var candidate=new List<Cell>();
            // Column and Row count from the grid origin even past cells the polygon excludes, so
            // indices stay true grid coordinates that may have holes.
            for(int row=0;y+row*pitchY+height<=board.Height-options.ProcessEdge+1e-7;row++)for(int column=0;x+column*pitchX+width<=board.Width-options.ProcessEdge+1e-7;column++){NestingSearchScope.Checkpoint("DirectionalGridPlanner");double positionX=x+column*pitchX,positionY=y+row*pitchY;if(board.UsablePolygon==null||ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon,new Rect2(positionX,positionY,width,height)))candidate.Add(new Cell{Column=column,Row=row,X=positionX,Y=positionY});}
            if(candidate.Count==0||candidate.Count<best.Count)continue;
			// Keeps the translation with the most cells; on a tie, the one whose cells span the
			// smaller bounding-box area.
			double extent=(candidate.Max(cell=>cell.X)+width-candidate.Min(cell=>cell.X))*(candidate.Max(cell=>cell.Y)+height-candidate.Min(cell=>cell.Y));if(candidate.Count>best.Count||extent<bestExtent-1e-7){best=candidate;bestExtent=extent;}
        }
        NestingSearchScope.Report("DirectionalGridPlanner · grid translations",score,xs.Length*ys.Length);return best;}
    /// <summary>
    /// Column and Row are grid indices from the chosen origin; X and Y are the cell's board
    /// position.
    /// </summary>
    private sealed class Cell { internal int Column, Row; internal double X, Y; }
}
