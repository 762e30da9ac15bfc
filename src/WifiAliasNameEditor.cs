/*
 * A WPF row shows a name label and a pen button, and clicking the pen swaps the label for a text
 * box that edits an alias. Enter, losing focus or a second pen click commit the edit, and Escape
 * cancels it. Caller-supplied delegates decide whether renaming is allowed or busy, show status,
 * persist the alias, and are told when editing starts or ends and when a save succeeds. The
 * _active flag is set by BeginEdit and cleared by EndEditVisual, and commit or cancel do nothing
 * without it. The owner calls ConstrainToWidth so the box and pen fit a given width.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen;

/// <summary>
/// 便签名 + 铅笔：铅笔切换为输入框；Enter / 失焦保存并向下游持久化。
/// 缩短时与铅笔一起变窄，避免输入框把铅笔顶出可视区域（横向滚动条会让铅笔「消失」）。
/// </summary>
internal sealed class WifiAliasNameEditor : StackPanel
{
    private readonly TextBlock _label;
    private readonly TextBox _box;
    private readonly Button _edit;
    private readonly string _fallbackName;
    private readonly Func<bool> _canRename;
    private readonly Func<bool> _isBusy;
    private readonly Action<string, bool> _showStatus;
    private readonly Func<string, (bool Ok, string Error)> _save;
    private readonly Action<bool> _editingChanged;
    private readonly Action _saved;
    /// <summary>
    /// Last saved alias, trimmed; when empty, the label shows the fallback name instead.
    /// </summary>
    private string _alias;
    /// <summary>
    /// True only between BeginEdit and EndEditVisual, so a commit that has already ended editing
    /// makes later Enter, focus-loss or pen triggers do nothing.
    /// </summary>
    private bool _active;

    public WifiAliasNameEditor(
        string displayName,
        string alias,
        string fallbackName,
        Brush nameBrush,
        Brush editBrush,
        Func<bool> canRename,
        Func<bool> isBusy,
        Action<string, bool> showStatus,
        Func<string, (bool Ok, string Error)> save,
        Action<bool> editingChanged,
        Action saved,
        Action<Button, RoutedEventHandler> wireClick,
        Style? editStyle = null,
        Style? boxStyle = null)
    {
        string safeDisplay = displayName;
        // A blank fallback name falls back to the display text, so the label never becomes empty
        // after an alias is cleared.
        string safeFallback = string.IsNullOrWhiteSpace(fallbackName) ? safeDisplay : fallbackName.Trim();
        _fallbackName = safeFallback;
        _alias = (alias ?? string.Empty).Trim();
        _canRename = canRename ?? throw new ArgumentNullException(nameof(canRename));
        _isBusy = isBusy ?? throw new ArgumentNullException(nameof(isBusy));
        _showStatus = showStatus ?? throw new ArgumentNullException(nameof(showStatus));
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _editingChanged = editingChanged ?? throw new ArgumentNullException(nameof(editingChanged));
        _saved = saved ?? throw new ArgumentNullException(nameof(saved));

        // The row, and the box below, are pinned to one height so swapping the label for the box
        // does not change the row height.
        const double rowHeight = 32d;
        Height = rowHeight;
        MinHeight = rowHeight;
        MaxHeight = rowHeight;
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Left;

        _label = new TextBlock
        {
            Text = safeDisplay,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = nameBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        _box = new TextBox
        {
            Text = _alias,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        if (boxStyle is not null)
            _box.Style = boxStyle;
        _box.Height = rowHeight;
        _box.MinHeight = rowHeight;
        _box.MaxHeight = rowHeight;
        _box.Padding = new Thickness(10, 3, 10, 3);

        // The label and box share one Grid cell, and only the visible one takes up space.
        Grid nameStack = new()
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        nameStack.Children.Add(_label);
        nameStack.Children.Add(_box);

        _edit = new Button
        {
            Content = new TextBlock
            {
                Text = Localizer.GetString("wifi.alias.edit"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = editBrush
            },
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            MinWidth = 44,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = !_isBusy()
        };
        if (editStyle is not null)
            _edit.Style = editStyle;

        Children.Add(nameStack);
        Children.Add(_edit);

        wireClick(_edit, (_, _) => OnPenClick());

        _box.KeyDown += OnBoxKeyDown;
        _box.LostFocus += OnBoxLostFocus;
    }

    /// <summary>限制本控件不超过父列宽，输入框宽度从总宽里减去铅笔。</summary>
    public void ConstrainToWidth(double width)
    {
        if (double.IsNaN(width) || width <= 0)
            return;

        // Before layout ActualWidth is zero, so MinWidth is used: 44 plus the 6 margin gives 50,
        // and width 200 gives a 150 box, while width 80 gives max(48, 30) = 48.
        double penSpace = (_edit.ActualWidth > 1 ? _edit.ActualWidth : _edit.MinWidth)
            + _edit.Margin.Left + _edit.Margin.Right;
        double boxW = Math.Max(48d, width - penSpace);

        // When box and label already match within half a pixel, nothing is set, so repeated calls
        // with the same width change nothing.
        if (!double.IsNaN(_box.Width)
            && Math.Abs(_box.Width - boxW) < 0.5
            && Math.Abs(_label.MaxWidth - boxW) < 0.5)
        {
            return;
        }

        _label.MaxWidth = boxW;
        _box.MaxWidth = boxW;
        _box.MinWidth = 0;
        _box.Width = boxW;
    }

    private void OnPenClick()
    {
        if (_isBusy())
            return;

        // The pen toggles: it opens editing, or commits when editing is already open.
        if (_active)
            CommitEdit();
        else
            BeginEdit();
    }

    private void BeginEdit()
    {
        if (_active || _isBusy())
            return;

        if (!_canRename())
        {
            // Status is shown with the true flag, the same flag used for length and save failures.
            _showStatus(Localizer.GetString("wifi.alias.need_link"), true);
            return;
        }

        _active = true;
        _editingChanged(true);
        // Reloads the saved alias, dropping text left over from an earlier failed commit.
        _box.Text = _alias;
        _label.Visibility = Visibility.Collapsed;
        _box.Visibility = Visibility.Visible;
        _box.Focus();
        _box.SelectAll();
    }

    private void OnBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitEdit();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelEdit();
        }
    }

    private void OnBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // The commit is deferred at Input priority, and it is skipped while the pointer is over or
        // pressing the pen, which leaves that click to OnPenClick.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_active)
                return;
            if (_edit.IsMouseOver || _edit.IsPressed)
                return;
            CommitEdit();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CancelEdit()
    {
        if (!_active)
            return;
        _box.Text = _alias;
        EndEditVisual();
    }

    private void CommitEdit()
    {
        if (!_active)
            return;

        string draft = (_box.Text ?? string.Empty).Trim();
        // The limit is 48 UTF-8 bytes, not characters: 16 three-byte CJK characters (48) pass, 17
        // (51) are rejected, and editing stays open.
        if (Encoding.UTF8.GetByteCount(draft) > 48)
        {
            _showStatus(Localizer.GetString("wifi.alias.too_long"), true);
            _box.Focus();
            _box.SelectAll();
            return;
        }

        // Unchanged text closes the editor and clears the status without calling save.
        if (string.Equals(draft, _alias, StringComparison.Ordinal))
        {
            _showStatus(string.Empty, false);
            EndEditVisual();
            return;
        }

        (bool ok, string? error) = _save(draft);
        if (!ok)
        {
            _showStatus(
                string.Format(CultureInfo.CurrentCulture, Localizer.GetString("wifi.alias.fail_fmt"), error),
                true);
            _box.Focus();
            _box.SelectAll();
            return;
        }

        _alias = draft;
        // Saving an empty alias is allowed, and the label then shows the fallback name.
        _label.Text = string.IsNullOrEmpty(draft) ? _fallbackName : draft;
        _showStatus(string.Empty, false);
        EndEditVisual();
        // Runs after EndEditVisual, so editingChanged(false) is reported before the saved
        // callback.
        _saved();
    }

    private void EndEditVisual()
    {
        // Cleared before the callback so that any commit or cancel reached through it does
        // nothing.
        _active = false;
        _box.Visibility = Visibility.Collapsed;
        _label.Visibility = Visibility.Visible;
        _editingChanged(false);
    }
}
