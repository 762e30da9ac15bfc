namespace CalmeFen;

/// <summary>
/// Where the meeting signature band sits on the stage, in DIP: the rule above the sign slots, the
/// slots' left edge, right limit, bottom row and column count, and the QR card's bottom margin.
/// </summary>
internal struct SignatureBandLayout
{
    public double RuleLeft;
    public double RuleTop;
    public double RuleWidth;
    public double SlotLeft;
    public double SlotRightLimit;
    public double BottomRowY;
    public int Columns;
    public double QrBottomMargin;
}
