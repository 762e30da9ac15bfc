/*
 * Background line patterns for the board, from none to diagonal.
 */
namespace CalmeFen;

public enum BoardGridType
{
    None,
    Ruled,
    Grid,
    Dot,
    Diagonal,
}
