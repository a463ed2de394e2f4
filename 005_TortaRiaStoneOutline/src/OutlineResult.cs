/*
 * Carries an outline's vertices, two masks, the threshold and timing. Disposing the result
 * disposes both masks, so it owns them.
 */
using System;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

public sealed class OutlineResult : IDisposable
{
    public Point[] Vertices { get; }
    public Mat BoardMask { get; }
    public Mat SafeMask { get; }
    public double Threshold { get; }
    public double ElapsedMilliseconds { get; }
    public Point2d[] ExactVertices { get; }
    /// <summary>
    /// This is true exactly when exact vertices were passed to the constructor.
    /// </summary>
    public bool IsFullFrame => ExactVertices != null;

    internal OutlineResult(Point[] vertices, Mat boardMask, Mat safeMask,
                           double threshold, double elapsedMilliseconds, Point2d[] exactVertices = null)
    {
        Vertices = vertices;
        BoardMask = boardMask;
        SafeMask = safeMask;
        Threshold = threshold;
        ElapsedMilliseconds = elapsedMilliseconds;
        ExactVertices = exactVertices;
    }

    public void Dispose()
    {
        BoardMask.Dispose();
        SafeMask.Dispose();
    }
}
