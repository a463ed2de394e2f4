// Stand-in for AutoCAD: a selection set made from object ids, as a plug-in hands one to a LISP
// function.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class SelectionSet : IDisposable
    {
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);

        public void Dispose() { }
    }
}
