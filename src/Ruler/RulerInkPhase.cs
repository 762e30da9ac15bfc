/*
 * Phase of ink drawn along a ruler: down, move or up.
 */
namespace CalmeFen.Ruler;

public enum RulerInkPhase
{
    Down,
    Move,
    Up,
}
