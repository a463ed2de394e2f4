using System.IO;
using System.Text;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Reads the text files that are edited on Windows: UTF-8 when the bytes carry its mark or
    /// decode as UTF-8, otherwise the Chinese ANSI code page 936 (GBK).
    /// </summary>
    public static class WindowsTextDecoder
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static string[] ReadAllLines(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var lines = new System.Collections.Generic.List<string>();
            using (var reader = new StringReader(Decode(bytes)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        private static string Decode(byte[] bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
            {
                return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            }

            try
            {
                return StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding(936).GetString(bytes);
            }
        }
    }
}
