using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using CalmeFen.PageTexts;
using CalmeFen.Undo;

namespace CalmeFen;

public partial class MainWindow
{
    // Inline text edit state: the text being edited, its box over the selection overlay and the
    // rotating chrome that hosts it, and the page's texts as they were when the edit began.
    private bool _inlineEditActive;
    private PageTextItem? _inlineEditItem;
    private TextBox? _inlineEditBox;
    private AdornerDecorator? _inlineEditChrome;
    private List<PageTextItem>? _inlineEditBefore;
    private bool _inlineEditCommitting;
    private bool _inlineEditSuppressLostFocusCommit;
    private bool _inlineEditAllowGrow;
    private double _inlineEditStartWidth;
    private double _inlineEditStartHeight;
    private double _inlineEditStartCenterX;
    private double _inlineEditStartCenterY;
    /// <summary>Offset of the displayed text's host from the item's own left and top.</summary>
    private double _inlineEditHostDx;
    private double _inlineEditHostDy;
    /// <summary>The touch selecting characters in the box, and the index where it went down.</summary>
    private int? _inlineEditTouchSelectId;
    private int _inlineEditTouchSelectAnchor;

    private void EditSelectedPageTextIfAny()
    {
        // Editing starts only when exactly one text is selected.
        if (_selection.SelectedPageTexts.Count != 1)
            return;

        BeginInlinePageTextEdit(_selection.SelectedPageTexts[0]);
    }

    private void MorePopupTextButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored unless system touch is allowed. The More flyout closes before inserting.
        if (!_allowSystemTouch)
            return;

        SetMoreFlyoutOpen(false);
        InsertDefaultPageTextAndEdit();
    }
}
