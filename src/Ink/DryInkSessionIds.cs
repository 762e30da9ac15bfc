/*
 * Fixed source-device ids and mouse contact id used for dry ink sessions.
 */
namespace CalmeFen.Ink;

public static class DryInkSessionIds
{
    public const int LocalDigitizerSourceDeviceId = 32765;
    public const int MouseSourceDeviceId = 32766;
    public const int MouseContactId = 0;
}
