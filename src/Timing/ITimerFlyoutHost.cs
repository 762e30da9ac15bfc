/*
 * Declares what the timer flyout needs from its host: outer margin, owner window, reading and
 * setting the flyout position, close requests, and keeping the digit band in place when entering
 * or leaving compact view.
 */
using System.Windows;
using Point = System.Windows.Point;

namespace CalmeFen.Timing;

internal interface ITimerFlyoutHost
{
    double OuterMargin { get; }

    Window OwnerWindow { get; }

    void PreserveDigitBandOnCompactEnter(double digitBandTopInRoot, double compactHeight);

    void PreserveDigitBandOnCompactExit(double compactDigitBandTopInRoot, double fullDigitBandTopInRoot);

    Point GetFlyoutCanvasPosition();

    void SetFlyoutCanvasPosition(double left, double top);

    void RequestClose();
}
