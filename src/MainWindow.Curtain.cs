using CalmeFen.Curtain;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CalmeFen
{
    public partial class MainWindow
    {
        private CurtainHost? _curtainHost;

        private bool IsCurtainOpen => _curtainHost?.IsOpen ?? false;

        private void SetupCurtainReveal()
        {
            _curtainHost = new CurtainHost(
                this,
                CurtainRevealOverlay,
                PenFlyoutOverlay,
                MorePopupCurtainButton,
                MorePopupCurtainLabel,
                SyncInkAdapterToolPopupState,
                ShouldIgnoreCurtainEscape);
        }

        /// <summary>
        /// Esc goes to inline text editing, a focused text box or an open flyout, so it closes
        /// those and leaves the curtain open.
        /// </summary>
        private bool ShouldIgnoreCurtainEscape()
        {
            if (IsInlinePageTextEditActive)
                return true;
            if (Keyboard.FocusedElement is TextBoxBase)
                return true;
            // 其他工具面板打开时，Esc 仍可关闭面板；遮罩打开时工具菜单多已收起。
            return IsTimerFlyoutOpen
                   || IsMoreFlyoutOpen
                   || IsMenuFlyoutOpen
                   || IsPenFlyoutOpen
                   || IsEraserFlyoutOpen
                   || IsPagePreviewFlyoutOpen
                   || IsShapePickerFlyoutOpen
                   || IsRulerPickerFlyoutOpen;
        }

        private void MorePopupCurtainButton_Click(object sender, RoutedEventArgs e)
        {
            SetMoreFlyoutOpen(false);
            _curtainHost?.Toggle();
        }

        private void CloseCurtain()
        {
            _curtainHost?.Close();
        }

        private void RefreshCurtainLanguage()
        {
            _curtainHost?.RefreshLanguage();
        }
    }
}
