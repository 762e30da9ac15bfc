/*
 * Drives a FingerPageSwipe through a series of contacts, each with its own id. It records the turn
 * callback, which fires only when a contact lifts: true for a rightward horizontal drag and false
 * for a leftward one.
 */
using CalmeFen.Ink;

namespace CalmeFen.Tests.Ink;

public class FingerPageSwipeTests
{
    [Fact]
    public void AHorizontalSwipeTurnsThePageOnLiftAndOtherMovesDoNot()
    {
        var swipe = new FingerPageSwipe();
        var turns = new List<bool>();

        // Right: previous page.
        swipe.Sample(1, 100, 300, true, turns.Add);
        swipe.Sample(1, 250, 310, true, turns.Add);
        Assert.Empty(turns);
        swipe.Sample(1, 400, 320, false, turns.Add);
        // Left: next page.
        swipe.Sample(2, 500, 300, true, turns.Add);
        swipe.Sample(2, 300, 300, false, turns.Add);
        Assert.Equal([true, false], turns);

        // Too short, too steep, and a contact cleared mid-swipe: no turn.
        swipe.Sample(3, 100, 100, true, turns.Add);
        swipe.Sample(3, 150, 100, false, turns.Add);
        swipe.Sample(4, 100, 100, true, turns.Add);
        swipe.Sample(4, 300, 250, false, turns.Add);
        swipe.Sample(5, 100, 100, true, turns.Add);
        swipe.Clear();
        swipe.Sample(5, 400, 100, false, turns.Add);
        // Still two turns. Contacts 3 and 4 were too short or too steep to count, and Clear made
        // the swipe forget where contact 5 started, so its 300-unit drag turns nothing.
        Assert.Equal(2, turns.Count);
    }
}
