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
}
