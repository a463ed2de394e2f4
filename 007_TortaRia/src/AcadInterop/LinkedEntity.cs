/*
 * Holds an entity's id, label text, bounding rectangle and owner id as plain mutable fields.
 */
using Autodesk.AutoCAD.DatabaseServices;
using TortaRia.RecNest.Geometry;

namespace AcadInterop {
    sealed class LinkedEntity {
        public ObjectId EntityId;
        public string LabelText;
        public Rect2 Bounds;
        public ObjectId OwnerId;
    }
}
