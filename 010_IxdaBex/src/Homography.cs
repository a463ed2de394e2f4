using System;
using System.Drawing;

namespace IxdaBex;

/// <summary>
/// The projective map of one quadrilateral onto another: eight parameters, the ninth fixed at 1.
/// </summary>
public sealed class Homography
{
    private readonly double[] forward;
    private readonly double[] inverse;

    private Homography(double[] forward)
    {
        this.forward = forward;
        inverse = Invert(forward);
    }

    /// <summary>
    /// Maps source[i] onto destination[i] for each of the four corners; throws when three corners
    /// of either quad lie on one line.
    /// </summary>
    public static Homography FromQuadToQuad(PointF[] source, PointF[] destination)
    {
        if (source.Length != 4 || destination.Length != 4)
        {
            throw new ArgumentException("单应变换需要两组各四个点。 ");
        }

        // Each corner gives two rows of A h = b for h = (h0..h7):
        // x' = (h0 x + h1 y + h2) / (h6 x + h7 y + 1), y' = (h3 x + h4 y + h5) / (h6 x + h7 y + 1).
        var a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = source[i].X;
            double y = source[i].Y;
            double u = destination[i].X;
            double v = destination[i].Y;
            int r = i * 2;
            a[r, 0] = x; a[r, 1] = y; a[r, 2] = 1; a[r, 6] = -x * u; a[r, 7] = -y * u; a[r, 8] = u;
            a[r + 1, 3] = x; a[r + 1, 4] = y; a[r + 1, 5] = 1; a[r + 1, 6] = -x * v; a[r + 1, 7] = -y * v; a[r + 1, 8] = v;
        }

        double[] h = Solve(a);
        return new Homography(new[] { h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1d });
    }

    /// <summary>
    /// Maps a destination point back onto the source; false when it lies on the line the map sends
    /// to infinity.
    /// </summary>
    public bool TryMapDestinationToSource(float x, float y, out double sourceX, out double sourceY)
    {
        double w = inverse[6] * x + inverse[7] * y + inverse[8];
        if (Math.Abs(w) < 1e-12)
        {
            sourceX = 0;
            sourceY = 0;
            return false;
        }

        sourceX = (inverse[0] * x + inverse[1] * y + inverse[2]) / w;
        sourceY = (inverse[3] * x + inverse[4] * y + inverse[5]) / w;
        return true;
    }

    /// <summary>Gauss-Jordan elimination with partial pivoting of an 8 by 9 augmented matrix.</summary>
    private static double[] Solve(double[,] a)
    {
        const int n = 8;
        for (int column = 0; column < n; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < n; row++)
            {
                if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column]))
                {
                    pivot = row;
                }
            }

            if (Math.Abs(a[pivot, column]) < 1e-12)
            {
                throw new ArgumentException("四边形退化（三点共线），无法计算透视变换。 ");
            }

            for (int k = 0; k <= n; k++)
            {
                double swap = a[column, k];
                a[column, k] = a[pivot, k];
                a[pivot, k] = swap;
            }

            for (int row = 0; row < n; row++)
            {
                if (row == column)
                {
                    continue;
                }

                double factor = a[row, column] / a[column, column];
                for (int k = column; k <= n; k++)
                {
                    a[row, k] -= factor * a[column, k];
                }
            }
        }

        var h = new double[n];
        for (int i = 0; i < n; i++)
        {
            h[i] = a[i, n] / a[i, i];
        }

        return h;
    }

    /// <summary>The inverse of the 3 by 3 matrix by its adjugate; its scale does not matter.</summary>
    private static double[] Invert(double[] m)
    {
        return new[]
        {
            m[4] * m[8] - m[5] * m[7],
            m[2] * m[7] - m[1] * m[8],
            m[1] * m[5] - m[2] * m[4],
            m[5] * m[6] - m[3] * m[8],
            m[0] * m[8] - m[2] * m[6],
            m[2] * m[3] - m[0] * m[5],
            m[3] * m[7] - m[4] * m[6],
            m[1] * m[6] - m[0] * m[7],
            m[0] * m[4] - m[1] * m[3]
        };
    }
}
