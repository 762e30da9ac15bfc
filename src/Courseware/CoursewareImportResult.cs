using System;
using System.Collections.Generic;

namespace CalmeFen.Courseware;

/// <summary>
/// Outcome of a courseware import: rendered page PNGs or a failure reason.
/// </summary>
internal sealed class CoursewareImportResult
{
    /// <summary>
    /// True when the source had more pages than were returned.
    /// </summary>
    public bool Truncated { get; init; }

    public CoursewareImportFail Fail { get; init; }

    public string? Detail { get; init; }

    /// <summary>
    /// Defaults to an empty list, so it is never null.
    /// </summary>
    public IReadOnlyList<byte[]> Pages { get; init; } = Array.Empty<byte[]>();
}
