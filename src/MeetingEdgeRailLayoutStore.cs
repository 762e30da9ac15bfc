/*
 * Loads and saves the rail's vertical position through MeetingSetupStore, with 0.5 as the default.
 */
namespace CalmeFen;

internal static class MeetingEdgeRailLayoutStore
{
    internal const double DefaultY = 0.5;

    internal static double LoadY() => MeetingSetupStore.LoadEdgeRailY();

    internal static void SaveY(double y) => MeetingSetupStore.SaveEdgeRailY(y);
}
