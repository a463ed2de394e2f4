// Stand-in for AutoCAD: the prompts of Autodesk.AutoCAD.EditorInput. Each reads its answer from the
// command line's next input: points "x,y[,z]", entities and selections by handle, Enter, *Cancel*.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Keyword = -5005,
        Error = -5001,
        Cancel = -5002,
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type type, bool exact)> allowed = new List<(Type, bool)>();
        private string rejectMessage = "\nInvalid selection.";

        public PromptEntityOptions(string message) : base(message) { }

        public void SetRejectMessage(string message) => rejectMessage = message;

        /// <summary>
        /// AutoCAD throws here unless SetRejectMessage was called first; this stub accepts the
        /// classes in any order.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));

        internal string RejectMessage => rejectMessage;

        internal bool Allows(Entity entity) =>
            allowed.Count == 0 || allowed.Any(a => a.exact ? entity.GetType() == a.type : a.type.IsInstanceOfType(entity));
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked) : base(status) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    /// <summary>A selection filter of DXF codes: entity type (0) and layer (8) with wildcards, all of which must match.</summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value) { values = value; }

        /// <summary>
        /// Only codes 0 and 8 are checked here and all others are ignored; AutoCAD filters by the
        /// other DXF codes too.
        /// </summary>
        internal bool Matches(Entity entity)
        {
            foreach (TypedValue value in values)
            {
                string pattern = Convert.ToString(value.Value);
                if (value.TypeCode == (int)DxfCode.Start && !WildcardMatch(entity.DxfName, pattern)) return false;
                if (value.TypeCode == (int)DxfCode.LayerName && !WildcardMatch(entity.Layer, pattern)) return false;
            }
            return true;
        }

        /// <summary>AutoCAD's wcmatch for * and ?, case-insensitive, any of comma-separated patterns.</summary>
        internal static bool WildcardMatch(string text, string patterns) =>
            patterns.Split(',').Any(p => Regex.IsMatch(text ?? "", "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    public sealed partial class Editor
    {
        private static AcadHost.CommandLine Host => AcadHost.CommandLine.Current;

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>
        /// This does nothing in the stub; AutoCAD redraws the screen here, and Regen below
        /// regenerates the drawing.
        /// </summary>
        public void UpdateScreen() { }

        public void Regen() { }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string input = Host.ReadPromptInput(options.Message);
                if (input == null || input.Trim() == "*Cancel*") return new PromptPointResult(PromptStatus.Cancel, default(Point3d));
                if (input.Trim().Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, default(Point3d));
                    continue;
                }
                if (Host.TryParsePoint(input.Trim(), out Point3d point)) return new PromptPointResult(PromptStatus.OK, point);
                Host.Write("\nInvalid point.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string input = Host.ReadPromptInput(options.Message);
                if (input == null || input.Trim() == "*Cancel*") return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, default(Point3d));
                if (input.Trim().Length == 0)
                {
                    if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, ObjectId.Null, default(Point3d));
                    continue;
                }
                ObjectId id = input.Trim().Equals("L", StringComparison.OrdinalIgnoreCase) ? Host.LastEntity() : Host.ByHandle(input.Trim());
                if (id.IsNull)
                {
                    Host.Write("\nNothing selected.");
                    continue;
                }
                var entity = (Entity)Document.Database.Lookup(id);
                if (!options.Allows(entity))
                {
                    Host.Write(options.RejectMessage);
                    continue;
                }
                // Here the picked point is the corner of the entity's extents; AutoCAD returns the
                // point where the user picked.
                return new PromptEntityResult(PromptStatus.OK, id, entity.GeometricExtentsOrOrigin());
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>Under a command flagged UsePickSet the pick-first set answers; else the selection is read.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            List<ObjectId> ids;
            if (Host.CommandUsesPickSet && Document.PickFirst.Length > 0)
            {
                ids = Document.PickFirst.ToList();
                Document.ClearPickFirst();
            }
            else
            {
                try
                {
                    ids = Host.ReadSelection(options.MessageForAdding ?? "\nSelect objects: ");
                }
                catch (AcadHost.CancelException)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }
            }
            ids = ids.Where(id => filter == null || filter.Matches((Entity)Document.Database.Lookup(id))).ToList();
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectImplied() =>
            Document.PickFirst.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(Document.PickFirst));

        public void SetImpliedSelection(ObjectId[] selectedObjects) => Document.SetPickFirst(selectedObjects);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity
    {
        /// <summary>Where a pick of this entity lands: the lower corner of its box.</summary>
        internal Point3d GeometricExtentsOrOrigin()
        {
            try
            {
                return GeometricExtents.MinPoint;
            }
            catch (Runtime.Exception)
            {
                return Point3d.Origin;
            }
        }
    }
}
