using System.Windows.Ink;

namespace CalmeFen.Shapes;

/// <summary>
/// Stroke-level metadata used to track multi-stroke vector shapes as a single unit
/// (for move/delete behavior when shape strokes fragment into multiple ink fragments).
/// </summary>
internal static class ShapeStrokeMetadata
{
    /// <summary>
    /// This key must stay constant. GetGroupId only recognises group ids stored under this exact
    /// key.
    /// </summary>
    public static readonly Guid GroupIdKey = new("c4e8a1f2-6b3d-4e5a-9c7f-1d2e3f4a5b6c");

    /// <summary>Tags paths belonging to one creator-placed vector shape.</summary>
    public static void TagAsShapeGroup(IReadOnlyList<Stroke> strokes)
    {
        // A shape made of a single stroke is left untagged, so GetGroupId returns null for it and
        // it is treated as standalone.
        if (strokes.Count <= 1)
            return;
        TagAsShapeGroup(strokes, Guid.NewGuid());
    }

    public static void TagAsShapeGroup(IReadOnlyList<Stroke> strokes, Guid groupId)
    {
        // The id is stored as a "D"-format string. GetGroupId treats any non-string or unparsable
        // value as having no group.
        var gid = groupId.ToString("D");
        foreach (var s in strokes)
            s.AddPropertyData(GroupIdKey, gid);
    }

    public static Guid? GetGroupId(Stroke stroke)
    {
        if (stroke is null || !stroke.ContainsPropertyData(GroupIdKey))
            return null;
        if (stroke.GetPropertyData(GroupIdKey) is not string text
            || !Guid.TryParse(text, out var id))
            return null;
        return id;
    }

    public static void ClearGroupId(Stroke stroke)
    {
        if (stroke?.ContainsPropertyData(GroupIdKey) == true)
            stroke.RemovePropertyData(GroupIdKey);
    }

    /// <summary>
    /// Eraser/lasso can capture only part of a vector shape. If any stroke in a shape group was
    /// selected or erased, include the rest of that group so the whole shape moves and deletes together.
    /// </summary>
    public static void ExpandGroupSelection(List<Stroke> selected, StrokeCollection allStrokes)
    {
        if (selected.Count == 0)
            return;

        var groups = new HashSet<Guid>();
        foreach (var stroke in selected)
        {
            if (GetGroupId(stroke) is { } gid)
                groups.Add(gid);
        }

        if (groups.Count == 0)
            return;

        // The set stops strokes that are already selected from being added twice. Matching strokes
        // are appended to the caller's list in place, in allStrokes order.
        var chosen = new HashSet<Stroke>(selected);
        foreach (var stroke in allStrokes)
        {
            if (chosen.Contains(stroke))
                continue;
            if (GetGroupId(stroke) is { } gid && groups.Contains(gid))
            {
                selected.Add(stroke);
                chosen.Add(stroke);
            }
        }
    }

    /// <summary>
    /// Copy/paste must not share a <see cref="GroupIdKey"/> value with the original shape.
    /// This gives the clones of a fully selected group their own new group id and clears
    /// the group id of clones taken from a partially selected group.
    /// </summary>
    public static void RetagClonedShapeGroups(
        IReadOnlyList<Stroke> sourceSelection,
        IReadOnlyList<Stroke> clones,
        StrokeCollection allStrokes)
    {
        // Clones must match sourceSelection index by index. If the counts differ, nothing is
        // retagged and the clones keep the original ids.
        if (sourceSelection.Count != clones.Count)
            return;

        var selectedSet = new HashSet<Stroke>(sourceSelection);
        var groupIds = new HashSet<Guid>();
        foreach (var s in sourceSelection)
            if (GetGroupId(s) is { } g)
                groupIds.Add(g);

        foreach (var sourceGroup in groupIds)
        {
            var memberCount = 0;
            var memberSelectedCount = 0;
            foreach (var s in allStrokes)
            {
                if (GetGroupId(s) is not { } currentGroup || currentGroup != sourceGroup)
                    continue;
                memberCount++;
                if (selectedSet.Contains(s))
                    memberSelectedCount++;
            }

            // A group with no members found in allStrokes counts as partial. For example, if 2 of
            // 3 strokes are selected, their clones lose their group id.
            var wholeGroupSelected = memberCount > 0 && memberCount == memberSelectedCount;
            // One new id per source group, shared by all of its clones, keeps the pasted shape
            // grouped apart from the original.
            var newGid = Guid.NewGuid();
            for (var i = 0; i < sourceSelection.Count; i++)
            {
                var current = GetGroupId(sourceSelection[i]);
                if (current is null || current != sourceGroup)
                    continue;

                if (wholeGroupSelected)
                    clones[i].AddPropertyData(GroupIdKey, newGid.ToString("D"));
                else
                    ClearGroupId(clones[i]);
            }
        }
    }
}
