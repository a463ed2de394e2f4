/*
 * Holds a processing name, substituting a fixed default name when given null or blank text.
 */
namespace TortaRia.QdBrowser
{
    public sealed class QdUnderlineSegment
    {
        public QdUnderlineSegment(string processingName)
        {
            ProcessingName = string.IsNullOrWhiteSpace(processingName) ? "加工图层" : processingName;
        }

        public string ProcessingName { get; }
    }
}
