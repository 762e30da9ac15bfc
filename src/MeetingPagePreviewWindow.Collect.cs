using System.Windows;

namespace CalmeFen;

// The page list's side of collecting a saved page: where the flying shot lands, and the list
// afterwards.
public partial class MeetingPagePreviewWindow
{
    /// <summary>The list has a card for every meeting page, so the saved page's thumbnail is there to land on.</summary>
    internal bool ShowsCollectSourceThumbnail =>
        PagesHost != null && PagesHost.Children.Count > 0 && PagesHost.Children.Count >= _host.MeetingPageCount;

    /// <summary>
    /// The screen rect (DIP) that the shot of page index flies to: its thumbnail, hidden until the
    /// landing, or the middle of the page list at the shot's size when the card can't be placed.
    /// </summary>
    internal Rect ComputeCollectTargetDip(int index, Size landingSize)
    {
        if (TryPrepareCollectLanding(index, out var dip))
            return dip;
        if (PagesScroller != null && TryElementScreenDip(PagesScroller, out var area))
            return new Rect(
                area.X + (area.Width - landingSize.Width) / 2,
                area.Y + (area.Height - landingSize.Height) / 2,
                landingSize.Width,
                landingSize.Height);
        return new Rect(Left, Top, landingSize.Width, landingSize.Height);
    }

    /// <summary>Shows the landed thumbnail again and brings the current (newest) page into view.</summary>
    internal void CompleteCollectAndSnapToLatest()
    {
        RestoreCollectThumb();
        SyncToCurrentPage();
        ScrollCurrentIntoView();
    }
}
