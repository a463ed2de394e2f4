/*
 * Defines validated input and output types for a texture-aware nesting run and a planner that
 * drives XgaNestEngine one board at a time. XgaTexturePlanner.Plan walks the boards in order,
 * offers each textured board the remaining parts whose texture falls in the same group, turns
 * parts whose texture differs from the board's a quarter turn, and runs the engine on a
 * single-board request. Placements are mapped back to the original parts with the board index,
 * placed parts leave the remaining list before the next board, and leftovers are reported as
 * unplaced with diagnostics. Requests and results copy their inputs into read-only collections
 * after rejecting nulls and duplicate IDs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    public sealed class XgaNestingPart
    {
        /// <summary>
        /// A texture of -1 is the default; such parts are never offered by XgaTexturePlanner.
        /// </summary>
        public XgaNestingPart(string id, int sourceIndex, double width, double height, bool canRotate, double sourceMinX, double sourceMinY, string identifier) : this(id, sourceIndex, width, height, canRotate, sourceMinX, sourceMinY, identifier, -1)
        {
        }

        public XgaNestingPart(string id, int sourceIndex, double width, double height, bool canRotate, double sourceMinX, double sourceMinY, string identifier, int texture)
        {
            ValidateId(id, nameof(id));
            ValidateDimensions(width, height);
            ValidateFinite(sourceMinX, nameof(sourceMinX));
            ValidateFinite(sourceMinY, nameof(sourceMinY));
            Id = id;
            SourceIndex = sourceIndex;
            Width = width;
            Height = height;
            CanRotate = canRotate;
            SourceMinX = sourceMinX;
            SourceMinY = sourceMinY;
            Identifier = identifier ?? string.Empty;
            // Texture must be between -1 and 4 inclusive.
            if (texture < -1 || texture > 4) throw new ArgumentOutOfRangeException(nameof(texture));
            Texture = texture;
        }

        public string Id { get; }
        public int SourceIndex { get; }
        public double Width { get; }
        public double Height { get; }
        public bool CanRotate { get; }
        public double SourceMinX { get; }
        public double SourceMinY { get; }
        public string Identifier { get; }
        public int Texture { get; }

        public NestingPart ToPackingPart()
        {
            // Texture and SourceMinX/SourceMinY are not carried into the packing part.
            return new NestingPart(Id, SourceIndex, Width, Height, CanRotate, null, Identifier);
        }

        internal static void ValidateId(string id, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("ID must not be empty.", parameterName);
        }

        internal static void ValidateDimensions(double width, double height)
        {
            // NaN, infinities, zero and negative sizes are all rejected.
            if (!Finite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be finite and positive.");
            if (!Finite(height) || height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Height must be finite and positive.");
        }

        internal static void ValidateFinite(double value, string parameterName)
        {
            if (!Finite(value)) throw new ArgumentOutOfRangeException(parameterName);
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    public sealed class XgaNestingBoard
    {
        public XgaNestingBoard(string id, double originX, double originY, double width, double height, double displayAngle, IReadOnlyList<Point2> localPolygon) : this(id, originX, originY, width, height, displayAngle, localPolygon, -1)
        {
        }

        public XgaNestingBoard(string id, double originX, double originY, double width, double height, double displayAngle, IReadOnlyList<Point2> localPolygon, int texture)
        {
            XgaNestingPart.ValidateId(id, nameof(id));
            XgaNestingPart.ValidateFinite(originX, nameof(originX));
            XgaNestingPart.ValidateFinite(originY, nameof(originY));
            XgaNestingPart.ValidateDimensions(width, height);
            XgaNestingPart.ValidateFinite(displayAngle, nameof(displayAngle));
            Id = id;
            OriginX = originX;
            OriginY = originY;
            Width = width;
            Height = height;
            DisplayAngle = displayAngle;
            // The polygon is copied vertex by vertex with finiteness checks, so later changes to
            // the caller's list do not reach this board; a null polygon stays null.
            LocalPolygon = CopyPolygon(localPolygon);
            if (texture < -1 || texture > 4) throw new ArgumentOutOfRangeException(nameof(texture));
            Texture = texture;
        }

        public string Id { get; }
        public double OriginX { get; }
        public double OriginY { get; }
        public double Width { get; }
        public double Height { get; }
        public double DisplayAngle { get; }
        public int Texture { get; }
        public IReadOnlyList<Point2> LocalPolygon { get; }

        private static IReadOnlyList<Point2> CopyPolygon(IReadOnlyList<Point2> polygon)
        {
            if (polygon == null) return null;
            var copy = new List<Point2>(polygon.Count);
            for (var index = 0; index < polygon.Count; index++)
            {
                XgaNestingPart.ValidateFinite(polygon[index].X, "localPolygon");
                XgaNestingPart.ValidateFinite(polygon[index].Y, "localPolygon");
                copy.Add(polygon[index]);
            }
            return new ReadOnlyCollection<Point2>(copy);
        }
    }

    public sealed class XgaNestingRequest
    {
        public XgaNestingRequest(int version, NestingJobOptions options, IReadOnlyList<XgaNestingPart> parts, IReadOnlyList<XgaNestingBoard> boards)
        {
            // Only version 1 is accepted.
            if (version != 1) throw new ArgumentOutOfRangeException(nameof(version));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            if (boards.Count == 0) throw new ArgumentException("At least one board is required.", nameof(boards));
            var partsCopy = CopyParts(parts);
            var boardsCopy = CopyBoards(boards);
            Version = version;
            Options = options;
            Parts = new ReadOnlyCollection<XgaNestingPart>(partsCopy);
            Boards = new ReadOnlyCollection<XgaNestingBoard>(boardsCopy);
        }

        public int Version { get; }
        public NestingJobOptions Options { get; }
        public IReadOnlyList<XgaNestingPart> Parts { get; }
        public IReadOnlyList<XgaNestingBoard> Boards { get; }

        private static List<XgaNestingPart> CopyParts(IReadOnlyList<XgaNestingPart> parts)
        {
            var copy = new List<XgaNestingPart>(parts.Count);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                if (part == null) throw new ArgumentException("Parts must not contain null.", nameof(parts));
                // IDs are compared ordinally, so "A" and "a" count as different parts.
                if (!ids.Add(part.Id)) throw new ArgumentException("Part IDs must be unique.", nameof(parts));
                copy.Add(part);
            }
            return copy;
        }

        private static List<XgaNestingBoard> CopyBoards(IReadOnlyList<XgaNestingBoard> boards)
        {
            var copy = new List<XgaNestingBoard>(boards.Count);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < boards.Count; index++)
            {
                var board = boards[index];
                if (board == null) throw new ArgumentException("Boards must not contain null.", nameof(boards));
                if (!ids.Add(board.Id)) throw new ArgumentException("Board IDs must be unique.", nameof(boards));
                copy.Add(board);
            }
            return copy;
        }
    }

    public sealed class XgaNestingResult
    {
        public XgaNestingResult(IReadOnlyList<Placement> placements, IReadOnlyList<XgaNestingPart> unplaced, IReadOnlyDictionary<string, string> diagnostics)
        {
            if (placements == null) throw new ArgumentNullException(nameof(placements));
            if (unplaced == null) throw new ArgumentNullException(nameof(unplaced));
            if (diagnostics == null) throw new ArgumentNullException(nameof(diagnostics));
            var placementsCopy = CopyNonNull(placements, nameof(placements));
            var unplacedCopy = CopyNonNull(unplaced, nameof(unplaced));
            // Built with the default string comparer; Add throws if two entries have keys that
            // comparer treats as equal.
            var diagnosticsCopy = new Dictionary<string, string>();
            foreach (var item in diagnostics)
            {
                if (item.Key == null || item.Value == null) throw new ArgumentException("Diagnostics must not contain null keys or values.", nameof(diagnostics));
                diagnosticsCopy.Add(item.Key, item.Value);
            }
            Placements = new ReadOnlyCollection<Placement>(placementsCopy);
            Unplaced = new ReadOnlyCollection<XgaNestingPart>(unplacedCopy);
            Diagnostics = new ReadOnlyDictionary<string, string>(diagnosticsCopy);
        }

        public IReadOnlyList<Placement> Placements { get; }
        public IReadOnlyList<XgaNestingPart> Unplaced { get; }
        public IReadOnlyDictionary<string, string> Diagnostics { get; }

        private static List<T> CopyNonNull<T>(IReadOnlyList<T> values, string parameterName) where T : class
        {
            var copy = new List<T>(values.Count);
            for (var index = 0; index < values.Count; index++)
            {
                if (values[index] == null) throw new ArgumentException("Collection must not contain null.", parameterName);
                copy.Add(values[index]);
            }
            return copy;
        }
    }

    internal static class XgaTexturePlanner
    {
        internal static XgaNestingResult Plan(XgaNestingRequest request)
        {
            // Mutable working list; parts are removed from it as boards place them, and whatever
            // is left becomes the unplaced list.
            var remaining = request.Parts.ToList();
            var placements = new List<Placement>();
            var runCount = 0;
            // The loop ends early once every part has been placed.
            for (var boardIndex = 0; boardIndex < request.Boards.Count && remaining.Count > 0; boardIndex++)
            {
                var board = request.Boards[boardIndex];
                // Boards with texture -1 or 0 take no parts, and because only parts with texture
                // above 0 are offered, untextured parts always end up unplaced.
                if (board.Texture <= 0) continue;
                // Textures 1 and 2 form one group and 3 and 4 the other; a board with texture 3 is
                // offered parts with texture 3 or 4.
                var offered = remaining.Where(part => part.Texture > 0 && ((part.Texture <= 2) == (board.Texture <= 2))).ToArray();
                if (offered.Length == 0) continue;
                // Largest reach of any offered part from the origin along either axis, using
                // absolute minimum coordinates plus size.
                var parityExtent = offered.Max(part => Math.Max(Math.Abs(part.SourceMinX) + part.Width, Math.Abs(part.SourceMinY) + part.Height));
                // Example: extent 100, board 1000 by 500, spacing 5 gives 4 × (100 + 1000 + 500 +
                // 5 + 1) = 6424.
                var separation = 4.0 * (parityExtent + board.Width + board.Height + request.Options.Packing.Spacing + 1.0);
                var runParts = offered.Select(part =>
                {
                    // A part is turned when its texture differs from the board's, such as a
                    // texture 2 part on a texture 1 board.
                    var transposed = part.Texture != board.Texture;
                    var width = transposed ? part.Height : part.Width;
                    var height = transposed ? part.Width : part.Height;
                    // A quarter turn maps (x, y) to (−y, x), so the new minimum X is −(SourceMinY
                    // + Height), shifted by separation. Example: min (10, 20), size 30 by 40,
                    // separation 6424 gives size 40 by 30 and min (6364, 10). Since separation
                    // exceeds four extents, every turned part's source X lies beyond the right
                    // edge of every unturned part.
                    var sourceMinX = transposed
                        ? -part.SourceMinY - part.Height + separation
                        : part.SourceMinX;
                    var sourceMinY = transposed ? part.SourceMinX : part.SourceMinY;
                    // Rotation is disabled because orientation has already been fixed by texture,
                    // and the texture argument is left at its default.
                    return new XgaNestingPart(part.Id, part.SourceIndex, width, height, false, sourceMinX, sourceMinY, part.Identifier);
                }).ToArray();
                // The board is copied without its texture, so the engine sees a plain board.
                var runBoard = new XgaNestingBoard(board.Id, board.OriginX, board.OriginY, board.Width, board.Height, board.DisplayAngle, board.LocalPolygon);
                var engine = new XgaNestEngine();
                // A fresh engine gets a request holding this board alone, which also re-checks
                // that part IDs are unique.
                var localResult = engine.Plan(new XgaNestingRequest(1, request.Options, runParts, new[] { runBoard }));
                runCount++;
                // Lookup back to the untransformed parts; keys are unique because the request
                // already rejected duplicate IDs.
                var byId = offered.ToDictionary(part => part.Id, StringComparer.Ordinal);
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var local in localResult.Placements)
                {
                    var source = byId[local.Part.SourceId];
                    var transposed = source.Texture != board.Texture;
                    // The packing part keeps the original width and height; a non-null spacing
                    // group is prefixed with "$TEXTURE-" and the board index, so board 1 with
                    // group "7" becomes "$TEXTURE-17".
                    var part = new NestingPart(source.Id, source.SourceIndex, source.Width, source.Height, false, local.Part.SpacingGroupId == null ? null : "$TEXTURE-" + boardIndex.ToString() + local.Part.SpacingGroupId, source.Identifier);
                    // Position and size come from the engine as returned, the index refers to the
                    // full board list, and the last argument records whether the part was turned.
                    placements.Add(new Placement(part, boardIndex, local.X, local.Y, local.Width, local.Height, transposed));
                    used.Add(source.Id);
                }
                // Placed parts are dropped so later boards are offered only what is still
                // unplaced.
                remaining.RemoveAll(part => used.Contains(part.Id));
            }
            // Diagnostics report the fixed policy name and how many boards actually ran the
            // engine.
            return new XgaNestingResult(placements, remaining, new Dictionary<string, string>
            {
                { "texture-policy", "four-directions" },
                { "engine-run-count", runCount.ToString(CultureInfo.InvariantCulture) }
            });
        }
    }
}
