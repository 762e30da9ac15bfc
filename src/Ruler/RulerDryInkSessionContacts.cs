namespace CalmeFen.Ruler;

/// <summary>
/// Tracks pen/touch contacts that began dry inking. A mouse-as-manip from the same pen may arrive
/// in the same native message batch; suppress those LMB events so no ghost stroke is produced.
/// </summary>
internal static class RulerDryInkSessionContacts
{
    /// <summary>
    /// One static set shared by all callers.
    /// </summary>
    private static readonly HashSet<int> ContactIds = new();

    /// <summary>
    /// Zero is never stored, so the mouse-manip id is never reported as an inking contact.
    /// </summary>
    public static void Track(int contactId)
    {
        if (contactId != 0)
        {
            ContactIds.Add(contactId);
        }
    }

    public static void Untrack(int contactId)
    {
        ContactIds.Remove(contactId);
    }

    public static void ClearAll()
    {
        ContactIds.Clear();
    }

    public static bool Contains(int contactId) =>
        contactId != 0 && ContactIds.Contains(contactId);
}
