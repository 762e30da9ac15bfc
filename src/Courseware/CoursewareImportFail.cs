namespace CalmeFen.Courseware;

/// <summary>
/// None is the default, so an unset result reads as no failure.
/// </summary>
internal enum CoursewareImportFail
{
    None,
    NoPowerPoint,
    Failed,
    Empty,
    /// <summary>The same value as NoPowerPoint: neither PowerPoint nor WPS could be started.</summary>
    PowerPointNotInstalled = NoPowerPoint,
    PowerPointFailed,
}
