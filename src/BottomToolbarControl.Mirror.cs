/*
 * Switches the left and right toolbars between normal and mirrored layouts. It empties both
 * StackPanels and refills them from three button arrays captured on first use. In the normal
 * layout the menu group sits left and the page group right. In the mirrored layout the page group,
 * with the new-session button moved last, goes left, and the menu group goes right in reverse
 * order.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalmeFen;

public partial class BottomToolbarControl
{
    /// <summary>当前工具条是否处于「镜像排列」状态。</summary>
    public bool IsToolbarMirrored => _toolbarMirrored;

    /// <summary>返回当前承载 menu 按钮组的工具条 Border。</summary>
    public Border MenuToolbarBorder => _toolbarMirrored ? RightToolbarBorder : LeftToolbarBorder;

    /// <summary>返回当前承载翻页按钮组的工具条 Border。</summary>
    public Border PageToolbarBorder => _toolbarMirrored ? LeftToolbarBorder : RightToolbarBorder;

    /// <summary>
    /// The arrays hold the same Button instances every time, which is what lets the panels be
    /// emptied and refilled without recreating buttons.
    /// </summary>
    private void EnsureMirrorGroupsInitialized()
    {
        if (_mirrorGroupsInitialized) return;
        _mirrorGroupsInitialized = true;

        _leftGroupButtons = new[] { MenuButton, DesktopButton, ShareButton, TransferImageButton };
        _rightGroupButtons = new[]
        {
            ToolbarNewSessionButton, PrevPageButton, PageNumberButton, NextPageButton
        };
        _rightGroupMirroredButtons = new[]
        {
            PrevPageButton, PageNumberButton, NextPageButton, ToolbarNewSessionButton
        };
    }

    /// <summary>根据 mirrored 参数把左右工具条内的按钮重新装配一次。</summary>
    public void ApplyMirrorLayout(bool mirrored)
    {
        EnsureMirrorGroupsInitialized();
        _toolbarMirrored = mirrored;

        var leftPanel = (StackPanel)LeftToolbarInnerClipBorder.Child;
        var rightPanel = (StackPanel)RightToolbarInnerClipBorder.Child;
        // Both panels are cleared before adding, because a WPF element can have only one parent
        // and moving a button still held by the other panel would throw.
        leftPanel.Children.Clear();
        rightPanel.Children.Clear();

        if (!mirrored)
        {
            foreach (var b in _leftGroupButtons!) leftPanel.Children.Add(b);
            foreach (var b in _rightGroupButtons!) rightPanel.Children.Add(b);
        }
        else
        {
            foreach (var b in _rightGroupMirroredButtons!) leftPanel.Children.Add(b);
            // Reversed menu group on the right: TransferImage, Share, Desktop, Menu.
            for (int i = _leftGroupButtons!.Length - 1; i >= 0; i--)
                rightPanel.Children.Add(_leftGroupButtons[i]);
        }

        // Clips are reapplied directly, because refilling may leave a border's size unchanged, and
        // then no SizeChanged re-clip would happen.
        LeftToolbarBorder.InvalidateMeasure();
        RightToolbarBorder.InvalidateMeasure();
        ApplyToolbarBorderClip(LeftToolbarBorder);
        ApplyToolbarBorderClip(RightToolbarBorder);
        ApplyToolbarBorderClip(MirrorToolbarToggleHostLeft);
        ApplyToolbarBorderClip(MirrorToolbarToggleHostRight);
    }
}
