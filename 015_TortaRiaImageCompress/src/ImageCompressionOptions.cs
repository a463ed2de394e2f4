/*
 * Two immutable holders: ImageCompressionOptions carries the dialog settings into planning and
 * compression, and ImageCompressionResult reports one file's outcome through its Ok and Fail
 * factories.
 */
namespace TortaRia.ImageCompress;

public sealed class ImageCompressionOptions
{
    /// <summary>
    /// The bool form maps true to the compressed folder and false to overwriting the original, with
    /// no custom folder.
    /// </summary>
    public ImageCompressionOptions(
        int pixelPercent,
        long jpegQuality,
        double fallbackDpiX,
        double fallbackDpiY,
        bool useCompressedFolder = false)
        : this(
            pixelPercent,
            jpegQuality,
            fallbackDpiX,
            fallbackDpiY,
            useCompressedFolder
                ? CompressionOutputMode.CompressedFolder
                : CompressionOutputMode.OverwriteOriginal,
            string.Empty)
    {
    }

    /// <summary>
    /// Values are stored as given, with no range checks. The command passes dialog values already
    /// limited to 1 to 100 and a fixed fallback DPI of 75.
    /// </summary>
    public ImageCompressionOptions(
        int pixelPercent,
        long jpegQuality,
        double fallbackDpiX,
        double fallbackDpiY,
        CompressionOutputMode outputMode,
        string customOutputFolder)
    {
        PixelPercent = pixelPercent;
        JpegQuality = jpegQuality;
        FallbackDpiX = fallbackDpiX;
        FallbackDpiY = fallbackDpiY;
        OutputMode = outputMode;
        CustomOutputFolder = customOutputFolder;
    }

    public int PixelPercent { get; }
    public long JpegQuality { get; }
    public double FallbackDpiX { get; }
    public double FallbackDpiY { get; }
    public CompressionOutputMode OutputMode { get; }
    public string CustomOutputFolder { get; }
    /// <summary>
    /// Derived from OutputMode, so it is false for both the overwrite and custom-folder modes.
    /// </summary>
    public bool UseCompressedFolder => OutputMode == CompressionOutputMode.CompressedFolder;
}

/// <summary>
/// Created only through Ok or Fail; SourceBytes and OutputBytes are byte counts.
/// </summary>
public sealed class ImageCompressionResult
{
    private ImageCompressionResult(
        string sourcePath,
        string outputPath,
        bool success,
        long sourceBytes,
        long outputBytes,
        int sourceWidth,
        int sourceHeight,
        int outputWidth,
        int outputHeight,
        double dpiX,
        double dpiY,
        string errorMessage)
    {
        SourcePath = sourcePath;
        OutputPath = outputPath;
        Success = success;
        SourceBytes = sourceBytes;
        OutputBytes = outputBytes;
        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        OutputWidth = outputWidth;
        OutputHeight = outputHeight;
        DpiX = dpiX;
        DpiY = dpiY;
        ErrorMessage = errorMessage;
    }

    public string SourcePath { get; }
    public string OutputPath { get; }
    public bool Success { get; }
    public long SourceBytes { get; }
    public long OutputBytes { get; }
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public int OutputWidth { get; }
    public int OutputHeight { get; }
    public double DpiX { get; }
    public double DpiY { get; }
    public string ErrorMessage { get; }

    /// <summary>
    /// A successful result always has an empty ErrorMessage.
    /// </summary>
    public static ImageCompressionResult Ok(
        string sourcePath,
        string outputPath,
        long sourceBytes,
        long outputBytes,
        int sourceWidth,
        int sourceHeight,
        int outputWidth,
        int outputHeight,
        double dpiX,
        double dpiY)
    {
        return new ImageCompressionResult(
            sourcePath,
            outputPath,
            true,
            sourceBytes,
            outputBytes,
            sourceWidth,
            sourceHeight,
            outputWidth,
            outputHeight,
            dpiX,
            dpiY,
            string.Empty);
    }

    /// <summary>
    /// A failure has an empty output path and every size, dimension and DPI set to zero. Readers
    /// should therefore check Success first, as the command's report loop does.
    /// </summary>
    public static ImageCompressionResult Fail(string sourcePath, string errorMessage)
    {
        return new ImageCompressionResult(
            sourcePath,
            string.Empty,
            false,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            errorMessage);
    }
}
