/*
 * Declares the three choices for where compressed output goes; no code here branches on them.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TortaRia.ImageCompress
{
    /// <summary>
    /// 压缩输出目录选项。
    /// </summary>
    public enum CompressionOutputMode
    {
        OverwriteOriginal,
        CompressedFolder,
        CustomFolder
    }
}
