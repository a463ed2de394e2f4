namespace TortaRia.RecNest.Geometry
{
    /// <summary>Immutable 2D point in board or part coordinates.</summary>
    public readonly struct Point2
    {
        public Point2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
