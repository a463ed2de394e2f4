// Stand-in for AutoCAD: the current view of the drawing window (Editor.GetCurrentView and
// SetCurrentView) with the VIEWCTR and VIEWSIZE system variables it sets.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A view: its centre in display coordinates, size, target, direction and twist.</summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }

        internal ViewTableRecord Copy() => new ViewTableRecord
        {
            Name = Name,
            CenterPoint = CenterPoint,
            Height = Height,
            Width = Width,
            Target = Target,
            ViewDirection = ViewDirection,
            ViewTwist = ViewTwist,
        };
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        // A new drawing shows its limits, 0,0 to 420,297, looking down from above.
        private ViewTableRecord currentView = new ViewTableRecord { CenterPoint = new Point2d(210, 148.5), Height = 297, Width = 420 };

        /// <summary>A copy of the current view; change it and pass it to SetCurrentView.</summary>
        public ViewTableRecord GetCurrentView() => currentView.Copy();

        public void SetCurrentView(ViewTableRecord value)
        {
            currentView = value.Copy();
            ApplicationServices.Core.Application.SetViewVariables(currentView);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        /// <summary>VIEWCTR (the view's centre in world coordinates for a plan view) and VIEWSIZE (its height).</summary>
        internal static void SetViewVariables(ViewTableRecord view)
        {
            Variables["VIEWCTR"] = new Point3d(view.Target.X + view.CenterPoint.X, view.Target.Y + view.CenterPoint.Y, view.Target.Z);
            Variables["VIEWSIZE"] = view.Height;
        }
    }
}
