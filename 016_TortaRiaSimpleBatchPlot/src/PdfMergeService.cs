/*
 * Joins existing PDF files into one output PDF with iTextSharp's PdfCopy. Each page of each source
 * is copied in the order the paths are given. Paths that do not exist are dropped without error.
 */
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TortaRia.SimpleBatchPlot
{
    public static class PdfMergeService
    {
        public static void Merge(System.Collections.Generic.IEnumerable<string> sourcePdfs, string outputPdf)
        {
            var sources = sourcePdfs.Where(File.Exists).ToArray();
            // If none of the paths exist, the method throws before the output stream opens, so no
            // output file is created.
            if (sources.Length == 0)
            {
                throw new System.InvalidOperationException("No PDF files to merge.");
            }

            using var output = new FileStream(outputPdf, FileMode.Create, FileAccess.Write);
            using var document = new Document();
            using var writer = new PdfCopy(document, output);
            document.Open();
            foreach (string source in sources)
            {
                using var reader = new PdfReader(source);
                for (int pageNo = 1; pageNo <= reader.NumberOfPages; pageNo++)
                {
                    writer.AddPage(writer.GetImportedPage(reader, pageNo));
                }
            }
        }
    }
}
