using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Threading;
using CalmeFen.Undo;

namespace CalmeFen;

public partial class MainWindow
{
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
