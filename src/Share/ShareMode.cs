/*
 * Share destinations: cloud or local network.
 */
namespace CalmeFen.Share;

public enum ShareMode
{
    Cloud,
    Lan,
}
