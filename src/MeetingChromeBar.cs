/*
 * Gives the hosting code access to the buttons of the presentation main bar: an ordered list of
 * them, one accessor per button, setters that mark some buttons active, and a method that fills
 * their labels with localized text. Each member checks its named element for null before using it,
 * so absent elements are skipped rather than failing.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace CalmeFen;

/// <summary>
/// 演示主控条：缩略图 | 桌面 | 后期编辑 | 保存文件 | 分享 | 实时查看 | 更多。
/// </summary>
public partial class MeetingChromeBar : UserControl
{
    // MARK: region Initialize

    public MeetingChromeBar()
    {
        InitializeComponent();
    }

    /// <summary>主控条上的按钮列表（按显示顺序）。</summary>
    internal IReadOnlyList<Button> GetToolbarButtons()
    {
        // The capacity of 7 matches the seven possible buttons. Absent buttons are left out, so
        // the list can be shorter and positions in it are not fixed.
        var list = new List<Button>(7);
        if (ThumbButton != null) list.Add(ThumbButton);
        if (DesktopButton != null) list.Add(DesktopButton);
        if (PostEditButton != null) list.Add(PostEditButton);
        if (SaveFileButton != null) list.Add(SaveFileButton);
        if (ShareButton != null) list.Add(ShareButton);
        if (LiveViewButton != null) list.Add(LiveViewButton);
        if (MoreButton != null) list.Add(MoreButton);
        return list;
    }

    internal Button? DesktopButtonControl => DesktopButton;
    internal Button? PostEditButtonControl => PostEditButton;
    internal Button? SaveFileButtonControl => SaveFileButton;
    internal Button? ShareButtonControl => ShareButton;
    internal Button? LiveViewButtonControl => LiveViewButton;
    internal Button? ThumbButtonControl => ThumbButton;

    internal Button? MoreButtonControl => MoreButton;

    // MARK: region Snapshot active tags

    internal void SetThumbnailOpen(bool on)
    {
        if (ThumbButton != null)
        {
            // Tag holds "On" while active and null otherwise. The desktop and live-view setters
            // below follow the same rule.
            ThumbButton.Tag = on ? "On" : null;
        }
    }

    internal void SetDesktopOverlayActive(bool on)
    {
        if (DesktopButton != null)
            DesktopButton.Tag = on ? "On" : null;
    }

    internal void SetLiveViewActive(bool on)
    {
        if (LiveViewButton != null)
            LiveViewButton.Tag = on ? "On" : null;
    }

    // MARK: region Language

    internal void ApplyLanguage()
    {
        if (DesktopLabel != null)
        {
            DesktopLabel.Text = Localizer.GetString("meeting.chrome.desktop");
        }

        if (PostEditLabel != null)
        {
            PostEditLabel.Text = Localizer.GetString("meeting.edge.post_edit");
        }

        if (ThumbLabel != null)
        {
            // The thumbnail label uses the page preview string key rather than a chrome key.
            ThumbLabel.Text = Localizer.GetString("meeting.page.preview");
        }

        if (SaveFileLabel != null)
        {
            SaveFileLabel.Text = Localizer.GetString("meeting.chrome.save_file");
        }

        if (ShareLabel != null)
        {
            ShareLabel.Text = Localizer.GetString("meeting.chrome.share");
        }

        if (LiveViewLabel != null)
        {
            LiveViewLabel.Text = Localizer.GetString("meeting.edge.live_view");
        }

        if (MoreLabel != null)
        {
            MoreLabel.Text = Localizer.GetString("toolbar.more");
        }
    }
}
