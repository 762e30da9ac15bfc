/*
 * Outcome of a PowerPoint export: no failure, not installed, or failed.
 */
namespace CalmeFen.Courseware;

internal enum PowerPointExportFail
{
    None,
    NotInstalled,
    Failed,
}
