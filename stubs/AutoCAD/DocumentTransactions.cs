// Stand-in for AutoCAD: the document's transaction manager of Autodesk.AutoCAD.ApplicationServices,
// which also redraws changed entities; the command line draws nothing, so the flush calls do nothing.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class TransactionManager
    {
        internal TransactionManager(Document document) { Document = document; }

        internal Document Document { get; }

        public void QueueForGraphicsFlush() { }

        public void FlushGraphics() { }
    }

    public sealed partial class Document
    {
        private TransactionManager transactionManager;

        public TransactionManager TransactionManager => transactionManager ?? (transactionManager = new TransactionManager(this));
    }
}
