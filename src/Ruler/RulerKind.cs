/*
 * Drawing aids: straight ruler, two set squares, compass and protractor.
 */
namespace CalmeFen.Ruler;

public enum RulerKind
{
    StraightRuler,
    SetSquare3060,
    SetSquare4545,
    Compass,
    Protractor,
}
