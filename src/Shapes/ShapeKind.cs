/*
 * Shapes the shape tool can draw, from lines and arrows through polygons to figures such as heart,
 * star and cloud.
 */
namespace CalmeFen.Shapes;

internal enum ShapeKind
{
    Line,
    DashedLine,
    Arrow,
    DoubleArrow,
    Rectangle,
    RoundedRect,
    Ellipse,
    Semicircle,
    Sector,
    EquilateralTriangle,
    RightTriangle,
    Parallelogram,
    Diamond,
    Trapezoid,
    RightTrapezoid,
    Pentagon,
    Star,
    Heart,
    Lightning,
    Flame,
    Crescent,
    Sun,
    Cloud,
    Medal,
}
