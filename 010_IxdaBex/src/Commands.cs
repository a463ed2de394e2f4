/*
 * Registers AutoCAD LISP functions for image warping, shadowing, masking and cropping. Each
 * function reads its arguments positionally with LispArgumentReader and returns nil without a
 * message when too few are given. Otherwise it hands the strings and integers to a runner class
 * and returns T on success or nil on failure. Any exception is printed to the active editor and
 * also turned into nil. The warp, polygon-crop and crop functions first run a one-time probe that
 * sets ExifOrientation.Enabled, which is the only state shared between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace IxdaBex
{
    public sealed class Commands : IExtensionApplication
    {
        /// <summary>
        /// Static, set on the first probe attempt and never cleared, so the probe runs at most once
        /// while this class is loaded.
        /// </summary>
        private static bool exifProbed;

        public void Initialize()
        {
            // At load time there may be no active document, in which case the greeting is skipped.
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                document.Editor.WriteMessage("\n图像变形组件已加载。");
            }
        }

        public void Terminate()
        {
        }

        [LispFunction("IXDABEX")]
        public static ResultBuffer Warp(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                if (reader.Count < 3)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string outputPath = reader.StringAt(1);
                string destinationQuad = reader.StringAt(2);
                string sourceQuad = reader.OptionalStringAt(3);
                // The probe runs before the runner, so ExifOrientation.Enabled is already decided
                // when the image is processed.
                EnsureExifProbe();

                return ImageWarpRunner.Warp(imagePath, outputPath, destinationQuad, sourceQuad)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                // Errors are reported only when a document is open. The caller receives nil either
                // way, so it cannot tell a failure from an exception.
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像四边形变形出错：" + ex.Message);
                }

                return null;
            }
        }

        [LispFunction("HS_IMAGE_CURVED_WARP")]
        public static ResultBuffer WarpCurved(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                if (reader.Count < 4)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string outputPath = reader.StringAt(1);
                string boundaryData = reader.StringAt(2);
                string sourceQuad = reader.StringAt(3);
                // With exactly four arguments the default is used without asking the reader.
                // CurvedBoundary later replaces values below 36 with the default and caps larger
                // values at 1000.
                int arcSegments = reader.Count >= 5
                    ? reader.OptionalIntAt(4, CurvedBoundary.DefaultArcSegments)
                    : CurvedBoundary.DefaultArcSegments;
                EnsureExifProbe();

                return ImageWarpRunner.WarpCurved(
                    imagePath,
                    outputPath,
                    boundaryData,
                    sourceQuad,
                    arcSegments)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像曲线边界变形出错：" + ex.Message);
                }

                return null;
            }
        }

        [LispFunction("HS_IMAGE_SHADOW")]
        public static ResultBuffer Shadow(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                if (reader.Count < 3)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string outputPath = reader.StringAt(1);
                string window = reader.StringAt(2);
                // Shadow never runs the orientation probe; level defaults to 1 and mode to 0
                // when omitted.
                string polygons = reader.OptionalStringAt(3);
                int level = reader.OptionalIntAt(4, 1);
                int mode = reader.OptionalIntAt(5, 0);
                // The seventh argument is an optional second polygon string, passed through
                // unchanged.
                string imagePolygons = reader.OptionalStringAt(6);

                return ImageShadowRunner.Apply(
                    imagePath,
                    outputPath,
                    window,
                    polygons,
                    level,
                    mode,
                    imagePolygons)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像阴影处理出错：" + ex.Message);
                }

                return null;
            }
        }

        [LispFunction("HS_IMAGE_CROP_POLY")]
        public static ResultBuffer CropPoly(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                if (reader.Count < 3)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string outputPath = reader.StringAt(1);
                string polygon = reader.StringAt(2);
                EnsureExifProbe();

                return ImageMaskRunner.CropPolygon(imagePath, outputPath, polygon)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像多边形裁剪出错：" + ex.Message);
                }

                return null;
            }
        }

        [LispFunction("HS_IMAGE_MASK")]
        public static ResultBuffer Mask(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                if (reader.Count < 4)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string window = reader.StringAt(1);
                string polygons = reader.StringAt(2);
                string rgb = reader.StringAt(3);
                int feather = reader.OptionalIntAt(4, 2);

                return ImageMaskRunner.MaskPlot(
                    imagePath,
                    window,
                    polygons,
                    rgb,
                    feather)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像轮廓外刷白出错：" + ex.Message);
                }

                return null;
            }
        }

        [LispFunction("HS_IMAGE_CROP")]
        public static ResultBuffer Crop(ResultBuffer args)
        {
            try
            {
                var reader = new LispArgumentReader(args);
                // Needs input and output paths and the four integers x, y, width, height.
                if (reader.Count < 6)
                {
                    return null;
                }

                string imagePath = reader.StringAt(0);
                string outputPath = reader.StringAt(1);
                // IntAt is used for the required integers, so a non-integer argument surfaces
                // through the catch block as nil.
                int x = reader.IntAt(2);
                int y = reader.IntAt(3);
                int width = reader.IntAt(4);
                int height = reader.IntAt(5);
                EnsureExifProbe();

                return ImageCropRunner.Crop(imagePath, outputPath, x, y, width, height)
                    ? TrueResult()
                    : null;
            }
            catch (Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\n图像裁剪出错：" + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Writes a probe JPEG under a unique temporary name and loads it through a RasterImageDef.
        /// ExifOrientation.Enabled is then set from the size AutoCAD reports for it.
        /// </summary>
        private static void EnsureExifProbe()
        {
            if (exifProbed)
            {
                return;
            }
            // The flag is set before any work, so a probe that throws is not retried on later
            // calls.
            exifProbed = true;

            string probePath = Path.Combine(
                Path.GetTempPath(),
                "hs_exif_probe_" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                ExifOrientation.WriteProbeImage(probePath);
                var probeDef = new RasterImageDef();
                probeDef.SourceFileName = probePath;
                // The using block disposes the definition even if Load or Unload throws.
                using (var def = probeDef)
                {
                    def.Load();
                    Vector2d native = def.Size;
                    // Enabled becomes true exactly when the reported height (Y) exceeds the
                    // reported width (X).
                    ExifOrientation.Enabled = native.Y > native.X;
                    def.Unload(true);
                }
            }
            catch
            {
                // Any failure while writing or loading the probe leaves Enabled set to true.
                ExifOrientation.Enabled = true;
            }
            finally
            {
                try
                {
                    // Deletion errors are swallowed, so cleanup cannot replace the probe's outcome
                    // with an exception.
                    File.Delete(probePath);
                }
                catch
                {
                }
            }
        }

        private static ResultBuffer TrueResult()
        {
            // The text value "T" is what the callers receive as their success result.
            return new ResultBuffer(new TypedValue((int)LispDataType.Text, "T"));
        }
    }
}
