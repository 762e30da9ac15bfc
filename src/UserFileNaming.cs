namespace CalmeFen;

/// <summary>Names of files that the program saves for the user: a time stamp and the extension.</summary>
internal static class UserFileNaming
{
    public static string WithExtension(string extension) =>
        "CalmeFen_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension;
}
