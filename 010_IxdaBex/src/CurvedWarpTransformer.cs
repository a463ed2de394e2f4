using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxdaBex;

public static class CurvedWarpTransformer
{
    /// <summary>
    /// Mesh cells are about this many output pixels long, so the chords of the mesh stay within a
    /// fraction of a pixel of the sampled boundary.
    /// </summary>
    private const float CellPixels = 2f;

    private const int MaxCells = 2000;

    /// <summary>
    /// Warps the source quad (pixels, TL, TR, BR, BL) onto the area inside the curved boundary
    /// (drawing units). The output is the boundary's bounding box at WarpGeometry's scale with Y
    /// flipped; pixels outside the boundary stay transparent.
    /// </summary>
    public static Bitmap Transform(Bitmap source, PointF[] sourceQuad, CurvedBoundary boundary)
    {
        if (sourceQuad.Length != 4)
        {
            throw new ArgumentException("源图四边形必须包含四个点。", nameof(sourceQuad));
        }

        PointF[] perimeter = boundary.SampledPerimeter.ToArray();
        float minX = perimeter.Min(p => p.X);
        float maxX = perimeter.Max(p => p.X);
        float minY = perimeter.Min(p => p.Y);
        float maxY = perimeter.Max(p => p.Y);
        const float scale = WarpGeometry.OutputScale;
        int outputWidth = Math.Max(1, (int)Math.Round((maxX - minX) * scale));
        int outputHeight = Math.Max(1, (int)Math.Round((maxY - minY) * scale));

        Func<PointF, PointF> toPixels = p => new PointF((p.X - minX) * scale, (maxY - p.Y) * scale);
        BoundaryCurve top = boundary.Top.Transform(toPixels);
        BoundaryCurve left = boundary.Left.Transform(toPixels);
        BoundaryCurve bottom = boundary.Bottom.Transform(toPixels);
        BoundaryCurve right = boundary.Right.Transform(toPixels);
        var patch = new CoonsPatch(top, left, bottom, right);

        // The patch's (u, v) square, u to the right and v upwards, is the source quad seen straight
        // on: its corners map to TL, TR, BR, BL, so lines stay straight across the photo.
        var sourceToSquare = Homography.FromQuadToQuad(
            sourceQuad,
            new[] { new PointF(0, 1), new PointF(1, 1), new PointF(1, 0), new PointF(0, 0) });

        int cellsU = CellCount(Math.Max(Length(top), Length(bottom)));
        int cellsV = CellCount(Math.Max(Length(left), Length(right)));
        var grid = new PointF[cellsU + 1, cellsV + 1];
        for (int i = 0; i <= cellsU; i++)
        {
            for (int j = 0; j <= cellsV; j++)
            {
                grid[i, j] = patch.Evaluate(i / (float)cellsU, j / (float)cellsV);
            }
        }

        var output = new Bitmap(outputWidth, outputHeight, PixelFormat.Format32bppArgb);
        var sourceData = source.LockBits(
            new Rectangle(0, 0, source.Width, source.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        var outputData = output.LockBits(
            new Rectangle(0, 0, outputWidth, outputHeight),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var sourceBytes = new byte[sourceData.Stride * sourceData.Height];
            var outputBytes = new byte[outputData.Stride * outputData.Height];
            Marshal.Copy(sourceData.Scan0, sourceBytes, 0, sourceBytes.Length);
            var raster = new Raster(
                sourceBytes, sourceData.Stride, source.Width, source.Height,
                outputBytes, outputData.Stride, outputWidth, outputHeight,
                sourceToSquare);

            // Each mesh cell is two triangles; (u, v) is interpolated linearly inside each one.
            for (int i = 0; i < cellsU; i++)
            {
                float u0 = i / (float)cellsU;
                float u1 = (i + 1) / (float)cellsU;
                for (int j = 0; j < cellsV; j++)
                {
                    float v0 = j / (float)cellsV;
                    float v1 = (j + 1) / (float)cellsV;
                    raster.Fill(grid[i, j], u0, v0, grid[i + 1, j], u1, v0, grid[i + 1, j + 1], u1, v1);
                    raster.Fill(grid[i, j], u0, v0, grid[i + 1, j + 1], u1, v1, grid[i, j + 1], u0, v1);
                }
            }

            Marshal.Copy(outputBytes, 0, outputData.Scan0, outputBytes.Length);
        }
        finally
        {
            source.UnlockBits(sourceData);
            output.UnlockBits(outputData);
        }

        return output;
    }

    private static int CellCount(float lengthPixels)
    {
        return Math.Max(1, Math.Min(MaxCells, (int)Math.Ceiling(lengthPixels / CellPixels)));
    }

    private static float Length(BoundaryCurve curve)
    {
        float length = 0f;
        for (int i = 1; i < curve.Points.Count; i++)
        {
            float dx = curve.Points[i].X - curve.Points[i - 1].X;
            float dy = curve.Points[i].Y - curve.Points[i - 1].Y;
            length += (float)Math.Sqrt(dx * dx + dy * dy);
        }

        return length;
    }

    private sealed class Raster
    {
        private readonly byte[] sourceBytes;
        private readonly int sourceStride;
        private readonly int sourceWidth;
        private readonly int sourceHeight;
        private readonly byte[] outputBytes;
        private readonly int outputStride;
        private readonly int outputWidth;
        private readonly int outputHeight;
        private readonly Homography sourceToSquare;

        public Raster(
            byte[] sourceBytes, int sourceStride, int sourceWidth, int sourceHeight,
            byte[] outputBytes, int outputStride, int outputWidth, int outputHeight,
            Homography sourceToSquare)
        {
            this.sourceBytes = sourceBytes;
            this.sourceStride = sourceStride;
            this.sourceWidth = sourceWidth;
            this.sourceHeight = sourceHeight;
            this.outputBytes = outputBytes;
            this.outputStride = outputStride;
            this.outputWidth = outputWidth;
            this.outputHeight = outputHeight;
            this.sourceToSquare = sourceToSquare;
        }

        /// <summary>
        /// Paints the output pixels whose centres lie in triangle abc, each from the source pixel
        /// nearest to its interpolated (u, v).
        /// </summary>
        public void Fill(PointF a, float ua, float va, PointF b, float ub, float vb, PointF c, float uc, float vc)
        {
            float area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
            if (Math.Abs(area) < 1e-9f)
            {
                return;
            }

            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
            int x1 = Math.Min(outputWidth - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
            int y1 = Math.Min(outputHeight - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
            // Shared edges are taken by both triangles, so no pixel between them is left out.
            const float slack = -1e-4f;
            for (int y = y0; y <= y1; y++)
            {
                float py = y + 0.5f;
                for (int x = x0; x <= x1; x++)
                {
                    float px = x + 0.5f;
                    float wa = ((b.X - px) * (c.Y - py) - (c.X - px) * (b.Y - py)) / area;
                    float wb = ((c.X - px) * (a.Y - py) - (a.X - px) * (c.Y - py)) / area;
                    float wc = 1f - wa - wb;
                    if (wa < slack || wb < slack || wc < slack)
                    {
                        continue;
                    }

                    float u = wa * ua + wb * ub + wc * uc;
                    float v = wa * va + wb * vb + wc * vc;
                    if (!sourceToSquare.TryMapDestinationToSource(u, v, out var sourceX, out var sourceY))
                    {
                        continue;
                    }

                    // Half a pixel of slack keeps the outermost rows and columns of the source.
                    if (sourceX < -0.5 || sourceX > sourceWidth - 0.5 || sourceY < -0.5 || sourceY > sourceHeight - 0.5)
                    {
                        continue;
                    }

                    int nearestX = Math.Max(0, Math.Min(sourceWidth - 1, (int)Math.Round(sourceX)));
                    int nearestY = Math.Max(0, Math.Min(sourceHeight - 1, (int)Math.Round(sourceY)));
                    Buffer.BlockCopy(sourceBytes, nearestY * sourceStride + nearestX * 4, outputBytes, y * outputStride + x * 4, 4);
                }
            }
        }
    }
}
