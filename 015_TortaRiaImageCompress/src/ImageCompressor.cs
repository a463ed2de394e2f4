/*
 * Validates a JPG/JPEG/PNG source, decodes it into an in-memory bitmap, rescales it and saves it
 * in the source's own format. The pixel size is derived from DPI: the source DPI, or a fallback
 * when it is out of range, is scaled by PixelPercent, and the pixel dimensions follow the ratio of
 * the new DPI to the old one. The scaled DPI is written into the output. Every failure, whether an
 * expected check or an exception, comes back as a failed result instead of propagating.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace TortaRia.ImageCompress
{
    /// <summary>
    /// 图片压缩器：载入时保持原 DPI，压缩时用目标 DPI 推算目标像素。
    /// </summary>
    public static class ImageCompressor
    {
        /// <summary>
        /// Writes to the path GetNextOutputPath picks for the source, otherwise identical to the
        /// three-argument overload.
        /// </summary>
        public static ImageCompressionResult Compress(string sourcePath, ImageCompressionOptions options)
        {
            return Compress(sourcePath, GetNextOutputPath(sourcePath), options);
        }

        public static ImageCompressionResult Compress(string sourcePath, string outputPath, ImageCompressionOptions options)
        {
            try
            {
                // Both input checks run before the file is opened, so a missing or unsupported
                // file never reaches the decoder.
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    return ImageCompressionResult.Fail(sourcePath, "文件不存在。");
                }

                // Lower-casing lets ".JPG" or ".Png" pass the same comparisons.
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                if (extension != ".jpg" && extension != ".jpeg" && extension != ".png")
                {
                    return ImageCompressionResult.Fail(sourcePath, "只支持 JPG/JPEG/PNG。");
                }

                (Bitmap sourceBitmap, float sourceDpiX, float sourceDpiY) = LoadUnlockedBitmap(sourcePath);
                // Disposes the decoded copy even if resizing or saving throws.
                using (sourceBitmap)
                {
                    (double targetDpiX, double targetDpiY) = ResolveDpi(sourceDpiX, sourceDpiY, options);
                    // PixelPercent is clamped to 1..100, so 150 acts as 100 and 0 as 1, giving a
                    // ratio between 0.01 and 1.
                    double ratio = Math.Max(1, Math.Min(100, options.PixelPercent)) / 100d;
                    // Rounding to a whole DPI, floored at 1: 300 DPI at 50% gives 150.
                    double outputDpiX = Math.Max(1d, Math.Round(targetDpiX * ratio));
                    double outputDpiY = Math.Max(1d, Math.Round(targetDpiY * ratio));
                    // Pixels scale by the rounded DPI ratio rather than the raw percent: 72 DPI at
                    // 33% rounds to 24, so a 1000-pixel width becomes round(1000 × 24 / 72) = 333.
                    int outputWidth = Math.Max(1, (int)Math.Round(sourceBitmap.Width * outputDpiX / targetDpiX));
                    int outputHeight = Math.Max(1, (int)Math.Round(sourceBitmap.Height * outputDpiY / targetDpiY));

                    using (Bitmap outputBitmap = ResizeBitmap(sourceBitmap, outputWidth, outputHeight))
                    {
                        outputBitmap.SetResolution((float)outputDpiX, (float)outputDpiY);
                        // The size is read before saving, so it stays correct if outputPath names
                        // the source file itself.
                        long sourceLength = new FileInfo(sourcePath).Length;
                        if (extension == ".png")
                        {
                            SavePng(outputBitmap, outputPath);
                        }
                        else
                        {
                            SaveJpeg(outputBitmap, outputPath, options.JpegQuality);
                        }

                        return ImageCompressionResult.Ok(
                            sourcePath,
                            outputPath,
                            sourceLength,
                            new FileInfo(outputPath).Length,
                            sourceBitmap.Width,
                            sourceBitmap.Height,
                            outputBitmap.Width,
                            outputBitmap.Height,
                            outputDpiX,
                            outputDpiY);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any decode, IO or encoder exception becomes a failed result carrying only its
                // message.
                return ImageCompressionResult.Fail(sourcePath, ex.Message);
            }
        }

        public static string GetNextOutputPath(string sourcePath)
        {
            return CompressionOutputPlanner.GetNextPrefixOutputPath(sourcePath);
        }

        /// <summary>
        /// Decoding from a stream opened with FileShare.ReadWrite and copying into a new Bitmap
        /// leaves no handle on the file once the stream closes. The raw DPI, even 0, is returned
        /// for ResolveDpi to judge.
        /// </summary>
        private static (Bitmap Bitmap, float DpiX, float DpiY) LoadUnlockedBitmap(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Image decoded = Image.FromStream(stream, true, false))
            {
                float dpiX = decoded.HorizontalResolution;
                float dpiY = decoded.VerticalResolution;
                Bitmap bitmap = new Bitmap(decoded);
                // The Bitmap copy constructor does not carry the resolution over, so it is
                // restored from the decoded image when it has one; libgdiplus reads 0 from a JPEG
                // without density units, which ResolveDpi replaces by the fallback.
                if (dpiX > 0 && dpiY > 0)
                {
                    bitmap.SetResolution(dpiX, dpiY);
                }
                return (bitmap, dpiX, dpiY);
            }
        }

        /// <summary>
        /// Each axis is checked on its own: (0, 300) with a fallback of 96 becomes (96, 300).
        /// </summary>
        private static (double X, double Y) ResolveDpi(float sourceDpiX, float sourceDpiY, ImageCompressionOptions options)
        {
            float dpiX = sourceDpiX;
            float dpiY = sourceDpiY;
            if (!IsReliableDpi(dpiX))
            {
                dpiX = (float)options.FallbackDpiX;
            }

            if (!IsReliableDpi(dpiY))
            {
                dpiY = (float)options.FallbackDpiY;
            }

            return (dpiX, dpiY);
        }

        /// <summary>
        /// Inclusive bounds, so 10 and 600 count as reliable.
        /// </summary>
        private static bool IsReliableDpi(float dpi)
        {
            return dpi >= 10f && dpi <= 600f;
        }

        private static Bitmap ResizeBitmap(Bitmap source, int width, int height)
        {
            // Returning a copy instead of the source lets the caller dispose the source and the
            // result independently.
            if (source.Width == width && source.Height == height)
            {
                return new Bitmap(source);
            }

            // The resized image is a new 24-bit RGB bitmap, drawn over its whole area with
            // SourceCopy and high-quality bicubic interpolation.
            Bitmap target = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(target))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, 0, 0, width, height);
            }

            return target;
        }

        private static void SaveJpeg(Bitmap image, string outputPath, long quality)
        {
            // The encoder is found by MIME type; if none is found, the image is saved with the
            // format's default quality and JpegQuality is ignored.
            ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(codec => string.Equals(codec.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase));
            if (encoder == null)
            {
                image.Save(outputPath, ImageFormat.Jpeg);
                return;
            }

            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                // Quality is clamped to 1..100.
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, Math.Max(1L, Math.Min(100L, quality)));
                image.Save(outputPath, encoder, parameters);
            }
        }

        private static void SavePng(Bitmap image, string outputPath)
        {
            // PNG is saved without encoder parameters, so any size change comes from the new pixel
            // dimensions.
            image.Save(outputPath, ImageFormat.Png);
        }
    }
}
