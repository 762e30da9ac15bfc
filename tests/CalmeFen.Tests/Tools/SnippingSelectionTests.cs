using System.Windows;
using CalmeFen.Snipping;

namespace CalmeFen.Tests.Tools;

/// <summary>
/// The controller's press and release rules that run without the overlay's visuals (those, and
/// SnippingSelectionGeometry's shared brush, need PresentationCore).
/// </summary>
public class SnippingSelectionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TinyDragWithoutSelectionCancelsOrTaps(bool tapMode)
    {
        var behavior = tapMode ? SnippingTinyDragEmptyBehavior.TapWithoutCapture : SnippingTinyDragEmptyBehavior.Cancel;
        var controller = new SnippingSelectionController(null!, _ => false, behavior);
        bool cancelled = false, tapped = false;
        controller.CancelRequested += () => cancelled = true;
        controller.TapWithoutCaptureRequested += () => tapped = true;

        Assert.True(controller.BeginPointerDown(new Point(100, 100), fromHid: false, out bool capture));
        Assert.True(capture);
        Assert.Equal(SnippingPhase.Dragging, controller.Phase);
        Assert.True(controller.IsActiveInteraction);
        // Under MinDragPixels on both axes: no shade split yet, and the release is a tap.
        controller.OnPointerMove(new Point(103, 97));
        controller.OnPointerUp(new Point(103, 97));

        Assert.Equal(!tapMode, cancelled);
        Assert.Equal(tapMode, tapped);
        Assert.True(controller.Selection.IsEmpty);
    }

    [Fact]
    public void PressOnTheMenuIsLeftToItAndHidNeverCapturesTheMouse()
    {
        var menu = new Rect(50, 50, 40, 20);
        var controller = new SnippingSelectionController(null!, menu.Contains);

        Assert.False(controller.BeginPointerDown(new Point(60, 60), fromHid: false, out bool capture));
        Assert.False(capture);
        Assert.Equal(SnippingPhase.Idle, controller.Phase);

        Assert.True(controller.BeginPointerDown(new Point(10, 10), fromHid: true, out capture));
        Assert.False(capture);
        Assert.Equal(SnippingPhase.Dragging, controller.Phase);
        Assert.False(controller.IsPointInMovableSelection(new Point(10, 10)));
    }

    [Fact]
    public void HidTrackerKeepsDrivingUntilTheLastContactLifts()
    {
        var hid = new SnippingHidContactTracker();
        Assert.True(hid.Add(7));
        Assert.False(hid.Add(7));
        hid.MarkDriving(7);
        Assert.True(hid.Add(9));

        // The driving contact lifts first: no driver, but the gesture still runs on contact 9.
        Assert.True(hid.Remove(7));
        Assert.Equal(int.MinValue, hid.DrivingId);
        Assert.True(hid.IsDriving);
        Assert.False(hid.Remove(7));

        Assert.True(hid.Remove(9));
        Assert.False(hid.IsDriving);
        Assert.Equal(0, hid.Count);
    }
}
