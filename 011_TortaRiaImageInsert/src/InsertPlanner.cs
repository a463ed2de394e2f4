/*
 * Turns settings and per-image millimetre sizes into placement plans laid out in rows.
 * InsertSettings and ImageInfo are immutable inputs. InsertPlanner.Build walks the images in order
 * and sizes each one with ResolveSize. It emits one InsertItemPlan per image at a grid position
 * measured from the base point, starting a new row after RowCount images. Rows run downward from
 * the base point and columns run rightward.
 */
using System;
using System.Collections.Generic;

namespace TortaRia.ImageInsert
{
    public sealed class InsertSettings
    {
        public InsertSettings(
            double imageWidth,
            double imageHeight,
            int rowCount,
            double horizontalSpacing,
            double verticalSpacing,
            bool actualSize,
            bool setSize,
            bool showFilename)
        {
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
            // At least one image goes in each row, so a zero or negative count still fills rows
            // one image at a time.
            RowCount = Math.Max(1, rowCount);
            HorizontalSpacing = horizontalSpacing;
            VerticalSpacing = verticalSpacing;
            ActualSize = actualSize;
            SetSize = setSize;
            ShowFilename = showFilename;
        }

        public double ImageWidth { get; }
        public double ImageHeight { get; }
        public int RowCount { get; }
        public double HorizontalSpacing { get; }
        public double VerticalSpacing { get; }
        public bool ActualSize { get; }
        public bool SetSize { get; }
        public bool ShowFilename { get; }
    }

    public sealed class ImageInfo
    {
        public ImageInfo(string path, double widthMm, double heightMm)
        {
            Path = path;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public string Path { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }

        /// <summary>
        /// Returns a copy with width and height swapped when the displayed pixels and the
        /// millimetre metadata disagree on landscape versus portrait. Square pixels, square
        /// metadata or a non-positive pixel size leave the object unchanged.
        /// </summary>
        public ImageInfo MatchDisplayedPixels(double pixelWidth, double pixelHeight)
        {
            if (pixelWidth <= 0 || pixelHeight <= 0 || pixelWidth == pixelHeight ||
                WidthMm == HeightMm)
            {
                return this;
            }

            bool displayedLandscape = pixelWidth > pixelHeight;
            bool metadataLandscape = WidthMm > HeightMm;
            return displayedLandscape != metadataLandscape
                ? new ImageInfo(Path, HeightMm, WidthMm)
                : this;
        }
    }

    public readonly struct CadPoint
    {
        public CadPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class InsertItemPlan
    {
        public InsertItemPlan(
            string path,
            double x,
            double y,
            double z,
            double width,
            double height,
            double baseWidth,
            double sourceWidth,
            double sourceHeight,
            double scaleX,
            double scaleY,
            bool showFilename)
        {
            Path = path;
            X = x;
            Y = y;
            Z = z;
            Width = width;
            Height = height;
            BaseWidth = baseWidth;
            SourceWidth = sourceWidth;
            SourceHeight = sourceHeight;
            ScaleX = scaleX;
            ScaleY = scaleY;
            ShowFilename = showFilename;
        }

        public string Path { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Width { get; }
        public double Height { get; }
        public double BaseWidth { get; }
        public double SourceWidth { get; }
        public double SourceHeight { get; }
        public double ScaleX { get; }
        public double ScaleY { get; }
        public bool ShowFilename { get; }
    }

    public static class InsertPlanner
    {
        public static IReadOnlyList<InsertItemPlan> Build(
            InsertSettings settings,
            IReadOnlyList<ImageInfo> images,
            CadPoint basePoint)
        {
            var plans = new List<InsertItemPlan>(images.Count);
            int row = 0;
            int col = 0;
            // rowX is the running X offset within the current row. rowMaxHeight is the tallest
            // height among all images seen so far, and it is not reset when a row ends.
            double rowX = 0;
            double rowMaxHeight = 0;

            foreach (ImageInfo image in images)
            {
                (double width, double height, double baseWidth, double scaleX, double scaleY) =
                    ResolveSize(settings, image);
                rowMaxHeight = Math.Max(rowMaxHeight, height);
                // Each column starts one baseWidth plus spacing after the previous one. With 3000
                // width and 300 spacing the columns start at 0, 3300 and 6600.
                double x = basePoint.X + rowX;
                rowX += baseWidth + settings.HorizontalSpacing;
                // Row n sits n × (tallest height so far + vertical spacing) below the base point;
                // with 2000 height and 400 spacing, the second row starts 2400 lower.
                double y = basePoint.Y - row * (rowMaxHeight + settings.VerticalSpacing);
                plans.Add(new InsertItemPlan(
                    image.Path,
                    x,
                    y,
                    basePoint.Z,
                    width,
                    height,
                    baseWidth,
                    image.WidthMm,
                    image.HeightMm,
                    scaleX,
                    scaleY,
                    settings.ShowFilename));

                col++;
                // After RowCount images, the column and X offset reset and the row advances; with
                // RowCount 5, the sixth image starts row 1 at the base X.
                if (col >= settings.RowCount)
                {
                    col = 0;
                    rowX = 0;
                    row++;
                }
            }

            return plans;
        }

        /// <summary>
        /// Returns the drawn width and height, the width used for column stepping and label sizing,
        /// and the X and Y scales from metadata size to drawn size.
        /// </summary>
        private static (double Width, double Height, double BaseWidth, double ScaleX, double ScaleY)
            ResolveSize(InsertSettings settings, ImageInfo image)
        {
            // Actual-size mode takes precedence over set-size and draws the metadata millimetres
            // at scale 1.
            if (settings.ActualSize)
            {
                return (image.WidthMm, image.HeightMm, image.WidthMm, 1, 1);
            }

            // Set-size mode forces both dimensions and may stretch the image; 3000×2000 over a
            // 200×100 mm image scales X by 15 and Y by 20.
            if (settings.SetSize)
            {
                return (
                    settings.ImageWidth,
                    settings.ImageHeight,
                    settings.ImageWidth,
                    settings.ImageWidth / image.WidthMm,
                    settings.ImageHeight / image.HeightMm);
            }

            // Otherwise width is fixed and height keeps the aspect ratio; 3000 width over a
            // 200×100 mm image gives scale 15 and height 1500.
            double scale = settings.ImageWidth / image.WidthMm;
            return (settings.ImageWidth, image.HeightMm * scale, settings.ImageWidth, scale, scale);
        }
    }
}
