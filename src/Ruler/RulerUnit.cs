/*
 * Unit of the ruler scale: centimetres or millimetres.
 */
namespace CalmeFen.Ruler;

public enum RulerUnit
{
    Cm,
    Mm,
}
