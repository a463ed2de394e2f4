// Stand-in for AutoCAD: the document's transaction manager of Autodesk.AutoCAD.ApplicationServices:
// the transactions of its drawing database, and the graphics flushes, which do nothing as the
// command line draws nothing.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class TransactionManager
    {
        internal TransactionManager(Document document) { Document = document; }

        internal Document Document { get; }

        public Transaction StartTransaction() => Document.Database.TransactionManager.StartTransaction();

        public OpenCloseTransaction StartOpenCloseTransaction() => Document.Database.TransactionManager.StartOpenCloseTransaction();

        public void QueueForGraphicsFlush() { }

        public void FlushGraphics() { }
    }

    public sealed partial class Document
    {
        private TransactionManager transactionManager;

        public TransactionManager TransactionManager => transactionManager ?? (transactionManager = new TransactionManager(this));
    }
}
