/*
 * Runs inline text editing on a page: it can insert a default text item at the canvas centre and
 * open an editor on it, or open an editor over an existing item. The editor is a TextBox with its
 * own template, held inside a rotated AdornerDecorator on the selection overlay canvas, while the
 * item's own visual is hidden. The `_inlineEdit*` fields hold the state shared by every step.
 * Typing grows the item's height in place, Escape restores the page snapshot taken at the start,
 * and a deferred focus loss or an explicit commit pushes an undo step when the page's text list
 * differs from that snapshot. Touch helpers map ink-canvas points to character indices for caret
 * placement and drag selection, and they ask for the system touch keyboard at most once per 400
 * ms.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.PageTexts;
using CalmeFen.Selection;
using CalmeFen.Undo;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace CalmeFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exits in desktop mode and before layout has given the canvas a size. Otherwise it wraps the
    /// insertion in one undo step, from the snapshot before to the snapshot after, and then hands
    /// the new item to the editor. Any later text change is recorded by the commit as a separate
    /// step.
    /// </summary>
    private void InsertDefaultPageTextAndEdit()
    {
        if (_isInDesktopMode || MainInkCanvas is null)
            return;

        if (MainInkCanvas.ActualWidth < 1 || MainInkCanvas.ActualHeight < 1)
            return;

        // The displayed pages are written to the store first, because the "before" snapshot below
        // is cloned from the store rather than read from the screen.
        PersistAllDisplayedPagesToStore();
        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);

        var before = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);

        // The width is 35% of the canvas width, clamped to 280..520. A 1000 px canvas gives 350, a
        // 600 px canvas gives 210 (raised to 280), and a 2000 px canvas gives 700 (lowered to
        // 520). The height is always 96.
        double width = Math.Clamp(MainInkCanvas.ActualWidth * 0.35, 280, 520);
        double height = 96;
        var center = new Point(MainInkCanvas.ActualWidth * 0.5, MainInkCanvas.ActualHeight * 0.5);

        var inserted = InsertPageTextAt(_inkPages.CurrentIndex, string.Empty, center, width, height);

        var after = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
        RebuildPageTextCanvas(_inkPages.CurrentIndex);

        _undoController.Push(new PageTextsSnapshotUndoStep(_inkPages.CurrentIndex, before, after));
        RefreshPageThumbnails();

        // Selecting the item alone first means BeginInlinePageTextEdit finds it as the single
        // selection and does not select again.
        SelectPageTextsAfterExternalInsert(new[] { inserted });
        BeginInlinePageTextEdit(inserted);
    }

    /// <summary>
    /// Builds the editor over an item. It hides the item's visual, takes the page snapshot used by
    /// Escape and by the commit, and places a styled TextBox exactly where the visual was drawn. It
    /// then adjusts the box again once layout has run.
    /// </summary>
    private void BeginInlinePageTextEdit(PageTextItem item)
    {
        if (item is null || SelectionOverlayCanvas is null)
            return;

        // Asking again for the item already being edited only moves focus back to the box, so the
        // snapshot and the start values are kept.
        if (_inlineEditActive && ReferenceEquals(_inlineEditItem, item) && _inlineEditBox is not null)
        {
            FocusInlineEditBox();
            return;
        }

        // An edit open on a different item is committed with accept first, so that item gets its
        // own undo step before this one starts.
        if (_inlineEditActive)
            CommitInlinePageTextEdit(accept: true);

        if (!IsSelectToolActive)
            EnterMarqueeSelectToolMode();

        if (!_selection.IsPageTextSelected(item) || _selection.SelectedPageTexts.Count != 1)
            SelectPageTextsAfterExternalInsert(new[] { item });

        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
        // A font size below the minimum is replaced by the default size, not by the minimum. This
        // runs before the snapshot is cloned, so the corrected size is part of the "before" state:
        // Escape keeps it, and it does not by itself produce an undo step.
        if (item.FontSize < PageTextMinFontSize)
            item.FontSize = PageTextDefaultFontSize;

        _inlineEditBefore = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);

        _inlineEditItem = item;
        _inlineEditCommitting = false;
        _inlineEditSuppressLostFocusCommit = false;
        _inlineEditAllowGrow = false;
        // GrowInlineEditBoxToContent compares the item against the start width and start text, and
        // does nothing until one of them has changed.
        _inlineEditStartWidth = item.Width;
        _inlineEditStartHeight = item.Height;
        _inlineEditStartCenterX = item.CenterX;
        _inlineEditStartCenterY = item.CenterY;
        _inlineEditStartText = NormalizePageTextNewlines(item.Text);

        // Hidden rather than Collapsed keeps the visual in the tree, so
        // CaptureInlineEditHostOffset can still read its position through its parent.
        if (_pageTextVisuals.TryGetValue(item.Id, out var visual))
            visual.Visibility = Visibility.Hidden;

        CaptureInlineEditHostOffset();

        var color = PageTextItem.ColorFromArgb(item.ColorArgb);
        // The box has no background, border or scroll bars and has a bare template, so the text it
        // shows lines up with the item's rendered text.
        var inlineBox = new TextBox
        {
            Text = NormalizePageTextNewlines(item.Text),
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.Wrap,
            Padding = CreatePageTextPadding(item.FontSize),
            FontFamily = new System.Windows.Media.FontFamily(item.FontFamily),
            FontSize = Math.Max(PageTextMinFontSize, item.FontSize),
            FontWeight = item.FontWeight,
            Foreground = new System.Windows.Media.SolidColorBrush(color),
            CaretBrush = new System.Windows.Media.SolidColorBrush(color),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            FlowDirection = Localizer.BoardTextFlowDirection,
            TextAlignment = TextAlignment.Left,
            FocusVisualStyle = null,
            OverridesDefaultStyle = true,
            IsHitTestVisible = true,
            Template = CreateInlinePageTextEditTemplate()
        };

        // Every handler attached here is detached again in TearDownInlineEditUi.
        ApplyPageTextTypography(inlineBox);
        inlineBox.UseLayoutRounding = false;
        inlineBox.Loaded += InlineEditBox_LoadedAlignText;
        inlineBox.PreviewKeyDown += InlineEditBox_PreviewKeyDown;
        inlineBox.LostKeyboardFocus += InlineEditBox_LostKeyboardFocus;
        inlineBox.TextChanged += InlineEditBox_TextChanged;
        inlineBox.PreviewMouseWheel += InlineEditBox_PreviewMouseWheel;

        // Rotation is set on the decorator around its centre (origin 0.5, 0.5). The box stays
        // axis-aligned inside it, so SyncInlineEditBoxToItem only has to place the unrotated
        // rectangle.
        var chrome = new AdornerDecorator
        {
            FlowDirection = Localizer.BoardTextFlowDirection,
            Child = inlineBox,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(item.AngleDegrees),
            UseLayoutRounding = false
        };
        Panel.SetZIndex(chrome, 0);

        _inlineEditBox = inlineBox;
        _inlineEditChrome = chrome;
        _inlineEditActive = true;

        // Inserted at child index 0 with z-index 0, so other overlay children with the same
        // z-index draw above the editor.
        SelectionOverlayCanvas.Children.Insert(0, chrome);

        SyncInlineEditBoxToItem();
        AlignInlineEditBoxToTextBlock(inlineBox);
        WirePageTextEditBoxTouchKeyboard(inlineBox);
        UpdateSelectionBoundsVisual();
        UpdateSelectionActionMenu();
        FocusInlineEditBox();

        // Growing is turned on only after setup, so the sizing and alignment done while building
        // cannot change the item's height.
        _inlineEditAllowGrow = true;

        // Runs again at Loaded priority, after the first layout pass, when template parts and
        // parent transforms are available. The reference check skips this work if the editor has
        // since been torn down or replaced.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_inlineEditBox, inlineBox))
                return;

            AlignInlineEditBoxToTextBlock(inlineBox);
            CaptureInlineEditHostOffset();
            SyncInlineEditBoxToItem();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds the minimal template. A transparent Border takes its Padding from the TextBox and
    /// holds a Decorator named PART_ContentHost, which is the element a TextBox fills with its text
    /// view. The host cannot take focus, so keyboard focus stays on the TextBox.
    /// </summary>
    private static ControlTemplate CreateInlinePageTextEditTemplate()
    {
        var template = new ControlTemplate(typeof(TextBox));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        root.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });

        var contentHost = new FrameworkElementFactory(typeof(Decorator))
        {
            Name = "PART_ContentHost"
        };
        contentHost.SetValue(UIElement.FocusableProperty, false);
        root.AppendChild(contentHost);

        template.VisualTree = root;
        return template;
    }

    /// <summary>
    /// Repeats the alignment when the box loads, because the template parts it adjusts may not
    /// exist before then.
    /// </summary>
    private void InlineEditBox_LoadedAlignText(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
            return;

        AlignInlineEditBoxToTextBlock(box);
        CaptureInlineEditHostOffset();
        SyncInlineEditBoxToItem();
    }

    /// <summary>
    /// ApplyTemplate forces the template to be built so FindName can find PART_ContentHost. The
    /// margin of the host's child and the margin of the inner text view are both set to zero, so
    /// the text starts exactly at the padding.
    /// </summary>
    private static void AlignInlineEditBoxToTextBlock(TextBox box)
    {
        box.ApplyTemplate();

        if (box.Template?.FindName("PART_ContentHost", box) is Decorator host &&
            host.Child is FrameworkElement child)
        {
            child.Margin = new Thickness(0);
        }

        ZeroTextBoxViewMargin(box);
    }

    /// <summary>
    /// Walks the visual tree depth first and zeroes the margin of an element whose runtime type
    /// name is "TextBoxView". The return stops only the current level's loop; callers further up
    /// keep scanning their remaining siblings.
    /// </summary>
    private static void ZeroTextBoxViewMargin(DependencyObject parent)
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child.GetType().Name == "TextBoxView" && child is FrameworkElement element)
            {
                element.Margin = new Thickness(0);
                return;
            }

            ZeroTextBoxViewMargin(child);
        }
    }

    /// <summary>
    /// Applies display text formatting, ClearType rendering and fixed hinting, and turns off pixel
    /// snapping and layout rounding. The TextBlock-only line stacking setting does not apply when
    /// the target is the edit box.
    /// </summary>
    private static void ApplyPageTextTypography(DependencyObject target)
    {
        System.Windows.Media.TextOptions.SetTextFormattingMode(target, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.TextOptions.SetTextRenderingMode(target, System.Windows.Media.TextRenderingMode.ClearType);
        System.Windows.Media.TextOptions.SetTextHintingMode(target, System.Windows.Media.TextHintingMode.Fixed);

        if (target is TextBlock textBlock)
            textBlock.LineStackingStrategy = LineStackingStrategy.MaxHeight;

        if (target is UIElement uiElement)
            uiElement.SnapsToDevicePixels = false;

        if (target is FrameworkElement frameworkElement)
            frameworkElement.UseLayoutRounding = false;
    }

    /// <summary>
    /// Focus is deferred to Input priority, runs only if the same box is still the editor, and puts
    /// the caret after the last character. Exceptions during focusing are ignored.
    /// </summary>
    private void FocusInlineEditBox()
    {
        var box = _inlineEditBox;
        if (box is null)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_inlineEditBox, box))
                return;

            try
            {
                box.Focus();
                System.Windows.Input.Keyboard.Focus(box);
                box.CaretIndex = box.Text?.Length ?? 0;
            }
            catch
            {
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Copies the item's size, font, colour and angle onto the box and chrome. It places the chrome
    /// at the item's top-left corner plus the host offset: with centre (200, 100), width 300,
    /// height 96 and an offset of (10, 0), Left is 60 and Top is 52.
    /// </summary>
    private void SyncInlineEditBoxToItem()
    {
        if (_inlineEditBox is null || _inlineEditItem is null)
            return;

        var item = _inlineEditItem;
        var box = _inlineEditBox;

        box.Width = item.Width;
        box.Height = item.Height;
        box.FontSize = Math.Max(PageTextMinFontSize, item.FontSize);
        box.Padding = CreatePageTextPadding(item.FontSize);
        box.FontFamily = new System.Windows.Media.FontFamily(item.FontFamily);
        box.FontWeight = item.FontWeight;

        var color = PageTextItem.ColorFromArgb(item.ColorArgb);
        box.Foreground = new System.Windows.Media.SolidColorBrush(color);
        box.CaretBrush = new System.Windows.Media.SolidColorBrush(color);

        if (_inlineEditChrome is not null)
        {
            _inlineEditChrome.Width = item.Width;
            _inlineEditChrome.Height = item.Height;

            if (_inlineEditChrome.RenderTransform is System.Windows.Media.RotateTransform rotate)
                rotate.Angle = item.AngleDegrees;
            else
                _inlineEditChrome.RenderTransform = new System.Windows.Media.RotateTransform(item.AngleDegrees);

            Canvas.SetLeft(_inlineEditChrome, item.CenterX - item.Width * 0.5 + _inlineEditHostDx);
            Canvas.SetTop(_inlineEditChrome, item.CenterY - item.Height * 0.5 + _inlineEditHostDy);
        }
    }

    /// <summary>
    /// Finds how far the item's visual, translated into overlay coordinates, sits from the item's
    /// own top-left corner. For example, a visual at (50, 52) in a parent offset by (20, 0) from
    /// the overlay, for an item whose top-left is (50, 52), gives an offset of (20, 0). Unset Left
    /// or Top values (NaN), a missing parent and exceptions all leave the offset at zero.
    /// </summary>
    private void CaptureInlineEditHostOffset()
    {
        _inlineEditHostDx = 0;
        _inlineEditHostDy = 0;

        if (_inlineEditItem is null || SelectionOverlayCanvas is null)
            return;

        if (!_pageTextVisuals.TryGetValue(_inlineEditItem.Id, out var host))
            return;

        try
        {
            var hostX = Canvas.GetLeft(host);
            var hostY = Canvas.GetTop(host);
            if (double.IsNaN(hostX) || double.IsNaN(hostY))
                return;

            if (System.Windows.Media.VisualTreeHelper.GetParent(host) is not System.Windows.Media.Visual parentVisual)
                return;

            var translated = parentVisual
                .TransformToVisual(SelectionOverlayCanvas)
                .Transform(new Point(hostX, hostY));

            _inlineEditHostDx = translated.X - (_inlineEditItem.CenterX - _inlineEditItem.Width * 0.5);
            _inlineEditHostDy = translated.Y - (_inlineEditItem.CenterY - _inlineEditItem.Height * 0.5);
        }
        catch
        {
            _inlineEditHostDx = 0;
            _inlineEditHostDy = 0;
        }
    }

    /// <summary>
    /// Writes the box text into the item on every change. The item only grows and never shrinks,
    /// and its top edge stays fixed: a centre Y of 100 with height 96 has its top at 52, so a
    /// needed height of 140 moves CenterY to 52 + 70 = 122.
    /// </summary>
    private void GrowInlineEditBoxToContent()
    {
        if (!_inlineEditActive || !_inlineEditAllowGrow || _inlineEditBox is null || _inlineEditItem is null)
            return;

        var item = _inlineEditItem;
        item.Text = NormalizePageTextNewlines(_inlineEditBox.Text);
        bool textSame = string.Equals(item.Text, _inlineEditStartText, StringComparison.Ordinal);
        bool widthSame = Math.Abs(item.Width - _inlineEditStartWidth) < 0.5;
        if (textSame && widthSame)
            return;

        double topY = item.CenterY - item.Height * 0.5;
        double neededHeight = MeasurePageTextWrappedHeight(item);
        // Growth needed by half a pixel or less is ignored, so rounding in the measurement does
        // not cause a resize on every keystroke.
        if (neededHeight <= item.Height + 0.5)
            return;

        item.Height = neededHeight;
        item.CenterY = topY + neededHeight * 0.5;
        SyncInlineEditBoxToItem();
        UpdateSelectionBoundsVisual();
    }

    private void InlineEditBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_inlineEditAllowGrow)
            return;

        GrowInlineEditBoxToContent();
    }

    /// <summary>
    /// Marking the wheel event handled stops it from reaching handlers further along its route.
    /// </summary>
    private static void InlineEditBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Only Escape is intercepted: it cancels the edit and restores the snapshot. All other keys
    /// reach the TextBox as usual.
    /// </summary>
    private void InlineEditBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape)
            return;

        e.Handled = true;
        CommitInlinePageTextEdit(accept: false);
    }

    /// <summary>
    /// Losing focus commits the edit, but only when focus moved to another element (NewFocus is not
    /// null). The commit is deferred to ContextIdle and checked again then, so a commit already
    /// running, an active transform gesture, or focus returning to the box all leave the edit open.
    /// </summary>
    private void InlineEditBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!_inlineEditActive || _inlineEditCommitting || _inlineEditSuppressLostFocusCommit)
            return;

        if (e.NewFocus is null)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_inlineEditActive || _inlineEditCommitting || _inlineEditSuppressLostFocusCommit)
                return;

            if (_selection?.IsTransformGestureActive == true)
                return;

            if (_inlineEditBox is not null && _inlineEditBox.IsKeyboardFocusWithin)
                return;

            CommitInlinePageTextEdit(accept: true);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Setting both flags first stops the focus loss caused by teardown from starting a second
    /// commit. Text, item and snapshot are read before teardown because teardown clears those
    /// fields.
    /// </summary>
    private void CommitInlinePageTextEdit(bool accept)
    {
        if (!_inlineEditActive || _inlineEditCommitting)
            return;

        _inlineEditCommitting = true;
        _inlineEditSuppressLostFocusCommit = true;

        var item = _inlineEditItem;
        var box = _inlineEditBox;
        var before = _inlineEditBefore;
        string text = box?.Text ?? item?.Text ?? string.Empty;

        TearDownInlineEditUi();

        if (item is null)
        {
            _inlineEditCommitting = false;
            _inlineEditSuppressLostFocusCommit = false;
            UpdateSelectionActionMenu();
            return;
        }

        // Cancelling replaces the whole page list with a clone of the snapshot and rebuilds the
        // canvas. That undoes the height and text changes made by growing. The selection is then
        // pointed at the restored item, because the rebuilt list holds new objects.
        if (!accept)
        {
            if (before is not null)
            {
                EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
                _pageTextStore[_inkPages.CurrentIndex] = ClonePageTextList(before);
                RebuildPageTextCanvas(_inkPages.CurrentIndex);

                var restored = _pageTextStore[_inkPages.CurrentIndex].Find(t => t.Id == item.Id);
                if (restored is not null)
                    _selection.ReplaceSelectedTexts(new[] { restored });
            }
            else
            {
                SyncPageTextVisual(item);
            }

            _inlineEditCommitting = false;
            _inlineEditSuppressLostFocusCommit = false;
            UpdateSelectionBoundsVisual();
            UpdateSelectionActionMenu();
            return;
        }

        // Accepting normalises the newlines, narrows the item to its longest line and refreshes
        // the visual. An undo step is pushed only when the page list now differs from the
        // snapshot.
        item.Text = NormalizePageTextNewlines(text);
        ShrinkPageTextItemWidthToLongestLine(item);
        SyncPageTextVisual(item);

        if (before is not null)
        {
            var after = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
            if (!PageTextSnapshotsEqual(before, after))
            {
                _undoController.Push(new PageTextsSnapshotUndoStep(_inkPages.CurrentIndex, before, after));
                RefreshPageThumbnails();
            }
        }

        _inlineEditCommitting = false;
        _inlineEditSuppressLostFocusCommit = false;
        UpdateSelectionBoundsVisual();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Removes the editor without committing or restoring, so the item keeps the text and height
    /// last written by growing. No undo step is pushed.
    /// </summary>
    private void AbortInlinePageTextEditUi()
    {
        if (!_inlineEditActive)
            return;

        _inlineEditCommitting = true;
        _inlineEditSuppressLostFocusCommit = true;
        TearDownInlineEditUi();
        _inlineEditCommitting = false;
        _inlineEditSuppressLostFocusCommit = false;
    }

    /// <summary>
    /// The state fields are cleared before handlers are detached and the chrome is removed. A
    /// focus-loss callback that runs during or after removal then finds no active edit and returns.
    /// </summary>
    private void TearDownInlineEditUi()
    {
        var box = _inlineEditBox;
        var item = _inlineEditItem;
        var chrome = _inlineEditChrome;

        _inlineEditActive = false;
        _inlineEditAllowGrow = false;
        _inlineEditTouchSelectId = null;
        _inlineEditBox = null;
        _inlineEditChrome = null;
        _inlineEditItem = null;
        _inlineEditBefore = null;

        if (box is not null)
        {
            box.Loaded -= InlineEditBox_LoadedAlignText;
            box.PreviewKeyDown -= InlineEditBox_PreviewKeyDown;
            box.LostKeyboardFocus -= InlineEditBox_LostKeyboardFocus;
            box.TextChanged -= InlineEditBox_TextChanged;
            box.PreviewMouseWheel -= InlineEditBox_PreviewMouseWheel;
        }

        if (chrome is not null && SelectionOverlayCanvas is not null)
            SelectionOverlayCanvas.Children.Remove(chrome);

        if (item is not null && _pageTextVisuals.TryGetValue(item.Id, out var visual))
            visual.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The comparison is order-sensitive and matches items by Id at each index. Centre, width and
    /// height may differ by up to 0.5, angle and font size by up to 0.05, while text, colour and
    /// weight must match exactly. Font family is not among the compared fields.
    /// </summary>
    private static bool PageTextSnapshotsEqual(IReadOnlyList<PageTextItem> a, IReadOnlyList<PageTextItem> b)
    {
        if (a.Count != b.Count)
            return false;

        for (int i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            if (x.Id != y.Id)
                return false;
            if (!string.Equals(x.Text, y.Text, StringComparison.Ordinal))
                return false;
            if (Math.Abs(x.CenterX - y.CenterX) > 0.5)
                return false;
            if (Math.Abs(x.CenterY - y.CenterY) > 0.5)
                return false;
            if (Math.Abs(x.Width - y.Width) > 0.5)
                return false;
            if (Math.Abs(x.Height - y.Height) > 0.5)
                return false;
            if (Math.Abs(x.AngleDegrees - y.AngleDegrees) > 0.05)
                return false;
            if (Math.Abs(x.FontSize - y.FontSize) > 0.05)
                return false;
            if (x.ColorArgb != y.ColorArgb)
                return false;
            if (x.FontWeight != y.FontWeight)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false when the point is on a resize or rotate handle, so those gestures take
    /// precedence. It also returns false more than 4 px outside the box. Otherwise snapToText gives
    /// the nearest character index, and a negative index is raised to 0.
    /// </summary>
    private bool TryGetInlineEditCharIndexAtInkPoint(Point pInk, out int index)
    {
        index = 0;
        if (!IsInlinePageTextEditActive || _inlineEditBox is null || MainInkCanvas is null)
            return false;

        if (HitTestResizeHandle(pInk) || HitTestRotateHandle(pInk))
            return false;

        Point local;
        try
        {
            local = MainInkCanvas.TranslatePoint(pInk, _inlineEditBox);
        }
        catch
        {
            return false;
        }

        var box = _inlineEditBox;
        if (box.ActualWidth < 1 || box.ActualHeight < 1)
            return false;

        if (local.X < -4 || local.Y < -4 || local.X > box.ActualWidth + 4 || local.Y > box.ActualHeight + 4)
            return false;

        try
        {
            index = box.GetCharacterIndexFromPoint(local, snapToText: true);
            if (index < 0)
                index = 0;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A tap inside the box puts an empty selection (a caret) at that index and asks for the touch
    /// keyboard.
    /// </summary>
    private bool TryPlaceInlineEditCaretAtInkPoint(Point pInk)
    {
        if (!TryGetInlineEditCharIndexAtInkPoint(pInk, out int index))
            return false;

        ApplyInlineEditCharSelection(index, index);
        TryShowInlineEditTouchKeyboard();
        return true;
    }

    /// <summary>
    /// Records which touch owns the selection and the index where it started. Later moves extend
    /// the selection from this anchor.
    /// </summary>
    private bool TryBeginInlineEditTouchSelect(Point pInk, int touchId)
    {
        if (!TryGetInlineEditCharIndexAtInkPoint(pInk, out int index))
            return false;

        _inlineEditTouchSelectId = touchId;
        _inlineEditTouchSelectAnchor = index;
        ApplyInlineEditCharSelection(index, index);
        TryShowInlineEditTouchKeyboard();
        return true;
    }

    /// <summary>
    /// For the owning touch it returns true even when the point has left the box, so the gesture
    /// stays consumed and the last selection remains.
    /// </summary>
    private bool TryUpdateInlineEditTouchSelect(Point pInk, int touchId)
    {
        if (_inlineEditTouchSelectId != touchId)
            return false;

        if (!TryGetInlineEditCharIndexAtInkPoint(pInk, out int index))
            return true;

        ApplyInlineEditCharSelection(_inlineEditTouchSelectAnchor, index);
        return true;
    }

    /// <summary>
    /// Only the touch that started the selection can end it.
    /// </summary>
    private bool TryEndInlineEditTouchSelect(int touchId)
    {
        if (_inlineEditTouchSelectId != touchId)
            return false;

        _inlineEditTouchSelectId = null;
        return true;
    }

    /// <summary>
    /// The two indices may come in either order. For a = 7 and b = 3 it selects from index 3 with
    /// length 4. A zero length also sets the caret index explicitly.
    /// </summary>
    private void ApplyInlineEditCharSelection(int a, int b)
    {
        var box = _inlineEditBox;
        if (box is null)
            return;

        try
        {
            box.Focus();
            System.Windows.Input.Keyboard.Focus(box);

            int start = Math.Min(a, b);
            int length = Math.Abs(b - a);
            box.Select(start, length);
            if (length == 0)
                box.CaretIndex = start;
        }
        catch
        {
        }
    }

    /// <summary>When the touch keyboard was last asked for, to drop repeats.</summary>
    private long _lastTouchKeyboardShowTick;

    /// <summary>
    /// Requests within 400 ms of the last accepted one are dropped, using the millisecond tick
    /// count. The window is activated and the box focused first, and the keyboard is requested
    /// afterwards at Input priority.
    /// </summary>
    private void TryShowInlineEditTouchKeyboard()
    {
        var box = _inlineEditBox;
        if (box is null)
            return;

        long now = Environment.TickCount64;
        if (now - _lastTouchKeyboardShowTick < 400)
            return;
        _lastTouchKeyboardShowTick = now;

        try
        {
            Activate();
            box.Focus();
            System.Windows.Input.Keyboard.Focus(box);
        }
        catch
        {
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            SystemTouchKeyboard.TryShow(this);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}
