/*
 * Declares the public enums for CAD entity kinds, legacy polyline kinds and board-read error
 * codes.
 */
namespace TortaRia.RecNest.Cad;

public enum PartEntityKind
{
    Line,
    Polyline,
    SimplePolyline2d,
    BlockReference,
    Curve,
    Text,
    Unsupported,
}

public enum LegacyPolylineKind
{
    SimplePoly,
    FitCurvePoly,
    QuadSplinePoly,
    CubicSplinePoly,
    /// <summary>
    /// Heavy shares SimplePoly's value zero, so the two compare equal at runtime and ToString may
    /// return either name.
    /// </summary>
    Heavy = SimplePoly,
}

public enum BoardReadError
{
    /// <summary>
    /// None is zero, so a default-initialized BoardReadError reads as None.
    /// </summary>
    None,
    UnsupportedEntity,
    Open,
    NonPlanar,
    Arc,
    Concave,
    SelfIntersecting,
    Degenerate,
    OffsetCollapsed,
}
