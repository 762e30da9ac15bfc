/*
 * Declares what the page preview panel needs from its host: the owner window, scroll and thumbnail
 * containers, ink canvases and toolbars, flyout and page-collection state, page count and current
 * index, and the board color. It also passes on requests to switch, delete, persist and refresh
 * pages and page navigation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Color = System.Windows.Media.Color;
using Panel = System.Windows.Controls.Panel;

namespace CalmeFen.Pages;

internal interface IPagePreviewChrome
{
    Window Owner { get; }

    ScrollViewer ScrollViewer { get; }

    Panel ThumbnailHost { get; }

    FrameworkElement Panel { get; }

    Border RootBorder { get; }

    FrameworkElement RootGrid { get; }

    InkCanvas MainInkCanvas { get; }

    InkCanvas HidBackgroundInkCanvas { get; }

    FrameworkElement BottomToolbar { get; }

    FrameworkElement PageToolbar { get; }

    bool IsToolbarMirrored { get; }

    bool IsFlyoutOpen { get; }

    bool IsCollectingPage { get; }

    ToolbarInputHitResolver ToolbarInputHit { get; }

    int PageCount { get; }

    int CurrentIndex { get; }

    Color BoardBackgroundColor { get; }

    void SetFlyoutOpen(bool open);

    void RequestSwitchPage(int index);

    void RequestDeletePage(int index);

    void CancelCollectPreviewAutoHide();

    void PersistDisplayedPages();

    void SyncBackgroundCount();

    void UpdatePageNavigationUi();

    void DismissMoreFlyout();

    bool PageSuppressesHidDividers(int pageIndex);

    bool IsHidRecordingFirstPage(int pageIndex);

    /// <summary>
    /// For a container of size cw by ch, it outputs the scale, offsets and canvas size that fit a
    /// page into it.
    /// </summary>
    void GetPageFit(double cw, double ch, out double scale, out double offsetX, out double offsetY, out double canvasW, out double canvasH);

    void FillThumbnail(Border host, int pageIndex, double cw, double ch);

    /// <summary>
    /// The tuple elements have no names, so check the implementation for what the bool and the
    /// float mean before reading them.
    /// </summary>
    List<(bool, float)> CopyHidDividerLines();

    object FindResource(object key);
}
