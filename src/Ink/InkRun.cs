namespace CalmeFen;

/// <summary>
/// A piece of transcript text with the ink colour it was written in ("#RRGGBB", or empty for the
/// default colour), as the meeting record's paragraphs carry it.
/// </summary>
internal sealed class InkRun
{
    public string Text { get; set; } = string.Empty;

    public string Color { get; set; } = string.Empty;
}
