// Stand-in for AutoCAD: a document's transaction manager, the one of its drawing database.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        public TransactionManager TransactionManager => Database.TransactionManager;
    }
}
