/*
 * Four output-folder choices, each with a fixed numeric value 0 to 3.
 */
namespace TortaRia.SimpleBatchPlot
{
    public enum OutputFolderMode
    {
        DrawingFolder = 0,
        DrawingPdfFolder = 1,
        Desktop = 2,
        Custom = 3
    }
}
