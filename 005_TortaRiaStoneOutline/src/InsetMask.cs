/*
 * Erodes a mask with an elliptical element of the given radii. ErodeDirect builds that erosion
 * from a few rectangular erosions. For large single-channel masks, Erode first applies a cheaper
 * rectangular erosion, then recomputes the elliptical result only around the pixels that erosion
 * changed. Because the ellipse lies inside the rectangle, any pixel the rectangle leaves unchanged
 * also stays unchanged under the ellipse.
 */
using System;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

public static class InsetMask
{
    public static void Erode(Mat source, Mat destination, int radiusX, int radiusY)
    {
        if (radiusX < 0 || radiusY < 0)
            throw new ArgumentOutOfRangeException(nameof(radiusX));
        // Small images, other pixel types, radii outside 4 to 128, in-place calls and views into
        // larger Mats all take the direct path.
        if ((long)source.Width * source.Height < 1_000_000 || source.Type() != MatType.CV_8UC1 ||
            Math.Min(radiusX, radiusY) <= 3 || Math.Max(radiusX, radiusY) > 128 ||
            source.Data == destination.Data || source.IsSubmatrix() || destination.IsSubmatrix())
        {
            ErodeDirect(source, destination, radiusX, radiusY);
            return;
        }
        using var structureOriginal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(radiusX * 2 + 1, radiusY * 2 + 1));
        Cv2.Erode(source, destination, structureOriginal, iterations: 1, borderType: BorderTypes.Isolated, borderValue: Scalar.All(0));
        using var diff = new Mat();
        Cv2.Compare(source, destination, diff, CmpTypes.NE);
        // When more than a third of the pixels changed, the whole image is eroded directly instead
        // of being patched.
        if (Cv2.CountNonZero(diff) > (long)source.Width * source.Height / 3)
        {
            ErodeDirect(source, destination, radiusX, radiusY);
            return;
        }

        const int TileSize = 256;
        for (int ty = 0; ty < source.Height; ty += TileSize)
        {
            for (int tx = 0; tx < source.Width; tx += TileSize)
            {
                var tileRoi = new Rect(tx, ty, Math.Min(TileSize, source.Width - tx), Math.Min(TileSize, source.Height - ty));
                using var diffTile = new Mat(diff, tileRoi);
                // This is the bounding box of the tile's changed pixels. An empty box means the
                // tile already holds its final values.
                var changed = Cv2.BoundingRect(diffTile);
                if (changed.Width == 0 || changed.Height == 0)
                    continue;
                var bounds = new Rect(tx + changed.X, ty + changed.Y, changed.Width, changed.Height);
                // The window extends bounds by the radii on each side, clipped to the image. This
                // lets every pixel in bounds see its full neighborhood in the cloned region. Only
                // bounds is copied back, overwriting the rectangular result there.
                var window = new Rect(
                    Math.Max(0, bounds.Left - radiusX),
                    Math.Max(0, bounds.Top - radiusY),
                    Math.Min(source.Width, bounds.Right + radiusX) - Math.Max(0, bounds.Left - radiusX),
                    Math.Min(source.Height, bounds.Bottom + radiusY) - Math.Max(0, bounds.Top - radiusY));
                using var region = new Mat(source, window);
                using var work = region.Clone();
                using var localOutput = new Mat();
                ErodeDirect(work, localOutput, radiusX, radiusY);
                using var localChanged = new Mat(localOutput, new Rect(
                    bounds.Left - window.Left, bounds.Top - window.Top, bounds.Width, bounds.Height));
                using var destinationRoi = new Mat(destination, bounds);
                localChanged.CopyTo(destinationRoi);
            }
        }
    }

    private static unsafe void ErodeDirect(Mat source, Mat destination, int radiusX, int radiusY)
    {
        using var structureOriginal = Cv2.GetStructuringElement(MorphShapes.Ellipse, checked(new Size(radiusX * 2 + 1, radiusY * 2 + 1)));
        if (Math.Max(radiusX, radiusY) <= 3)
        {
            Cv2.Erode(source, destination, structureOriginal, iterations: 1, borderValue: Scalar.All(0));
            return;
        }

        using var temporary = new Mat();
        // When source and destination share data, the first erosion would overwrite the input, so
        // a copy is eroded instead.
        using var sourceCopy = source.Data == destination.Data ? source.Clone() : null;
        var erodeSource = sourceCopy ?? source;
        var destinationFilled = false;
        int previousWidth = 0;
        var bytes = structureOriginal.DataPointer;
        var rowBytes = (long)structureOriginal.Step();
        // The ellipse is the union of centered rectangles, one for each row from the top down to
        // the center. Each rectangle is as wide as its row and spans from that row to its mirror
        // row. The pixelwise minimum of these erosions equals the elliptical erosion.
        for (int row = 0; row <= radiusY; row++)
        {
            int width = 0;
            for (int column = 0; column < structureOriginal.Width; column++)
            {
                if (bytes[row * rowBytes + column] != 0)
                    width++;
            }
            // A row no wider than the previous one is already covered by the previous, taller
            // rectangle, so it is skipped.
            if (width <= previousWidth)
                continue;

            using var partial = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(width, (radiusY - row) * 2 + 1));
            Cv2.Erode(
                erodeSource,
                destinationFilled ? temporary : destination,
                partial,
                iterations: 1,
                borderValue: Scalar.All(0));
            if (destinationFilled)
                Cv2.Min(destination, temporary, destination);
            destinationFilled = true;
            previousWidth = width;
        }
    }
}
