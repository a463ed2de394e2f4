/*
 * Immutable record pairing an unplaced part's source id with a reason and a readable message; only
 * code in this assembly, such as NestingDiagnostics, can create it.
 */
namespace TortaRia.RecNest.Packing
{
    public sealed class UnplacedPartDiagnostic
    {
        internal UnplacedPartDiagnostic(string sourceId, UnplacedReason reason, string message)
        {
            SourceId = sourceId;
            Reason = reason;
            Message = message;
        }

        public string SourceId { get; private set; }
        public UnplacedReason Reason { get; private set; }
        public string Message { get; private set; }
    }
}
