// Stand-in for AutoCAD: Editor.Command of Autodesk.AutoCAD.EditorInput, which runs a command with
// its prompts answered by the values given, as typed: texts as they are, entities and selection
// sets by handle, points as x,y,z.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        public void Command(params object[] parameter)
        {
            if (parameter.Length == 0) return;
            Host.RunWithAnswers(Typed(parameter[0]), parameter.Skip(1).Select(Typed).ToList());
        }

        private static string Typed(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string text: return text;
                case ObjectId id: return id.Handle.ToString();
                case SelectionSet set: return string.Join(" ", set.GetObjectIds().Select(id => id.Handle.ToString()));
                case Point3d p: return string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
