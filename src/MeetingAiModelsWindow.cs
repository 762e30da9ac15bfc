/*
 * Shows a list of AI models (two built-in rows followed by the custom entries from
 * AiCustomModelStore) together with a form for adding, editing and deleting custom entries.
 * RefreshList rebuilds every row after each change, so the highlight and the rows follow the store
 * and _selectedKey. Clicking a row stores its normalized key and reports it through _onSelect. A
 * row's login chip passes its URL, its key, a name hint and this window to _onLogin. _editingId
 * decides whether Save adds or updates an entry, and which button texts are shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalmeFen.AiAnswer;
using CalmeFen.Share;

namespace CalmeFen;

/// <summary>
/// 会议模式「选择 AI 模型」弹窗。
/// </summary>
public partial class MeetingAiModelsWindow : Window
{
    private readonly Action<string>? _onSelect;
    private readonly Action<string, string, string?, Window?>? _onLogin;
    /// <summary>
    /// Kept in normalized form and compared with each row's key, ignoring case, when the highlight
    /// is drawn.
    /// </summary>
    private string _selectedKey;
    /// <summary>
    /// Null while the form adds a new entry. Otherwise it holds the id of the custom entry being
    /// edited, which switches the save label and shows the cancel-edit button.
    /// </summary>
    private string? _editingId;

    // MARK: region Initialize

    public MeetingAiModelsWindow(string selectedKey, Action<string>? onSelect, Action<string, string, string?, Window?>? onLogin)
    {
        _selectedKey = AiAnswerModelOptions.NormalizeKey(selectedKey);
        _onSelect = onSelect;
        _onLogin = onLogin;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means the buttons are wired only once, even if Loaded is raised
        // again.
        Loaded -= OnLoaded;
        ApplyLanguage();
        RefreshList();
        BottomToolbarControl.WireButton(SaveButton, Save_Click);
        BottomToolbarControl.WireButton(CloseButton, Close_Click);
        BottomToolbarControl.WireButton(CancelEditButton, CancelEdit_Click);
        ClickGuard.AttachMeetingDialogTree(this);
        ShareDialogChrome.WireModalDialogCursorManagement(this);
        if (TitleBar != null)
            ShareDialogChrome.WireTitleBarDrag(this, TitleBar);
    }

    private void ApplyLanguage()
    {
        var title = Localizer.GetString("meeting.settings.custom_model");
        Title = title;
        if (TitleText != null)
            TitleText.Text = title;
        if (NameLabel != null)
            NameLabel.Text = Localizer.GetString("ai_custom.name");
        if (UrlLabel != null)
            UrlLabel.Text = Localizer.GetString("ai_custom.url");
        if (CancelEditLabel != null)
            CancelEditLabel.Text = Localizer.GetString("ai_custom.cancel_edit");
        UpdateSaveButtonText();
    }

    private void UpdateSaveButtonText()
    {
        // Returns without change if either named element is absent.
        if (SaveLabel == null || CancelEditButton == null)
            return;
        SaveLabel.Text = _editingId == null
            ? Localizer.GetString("ai_custom.add")
            : Localizer.GetString("ai_custom.save");
        CancelEditButton.Visibility = _editingId == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshList()
    {
        // Rows are recreated rather than patched, so stale custom rows and an old highlight
        // disappear.
        ListHost.Children.Clear();

        ListHost.Children.Add(CreateRow(
            Localizer.GetString("toolbar.ai_model_doubao"),
            "https://www.doubao.com/",
            "doubao",
            false));
        ListHost.Children.Add(CreateRow(
            Localizer.GetString("toolbar.ai_model_chatgpt"),
            "https://chatgpt.com/",
            "chatgpt",
            false));

        // Custom entries use their Id as the row key, and only these rows get edit and delete
        // chips.
        foreach (var entry in AiCustomModelStore.Load())
        {
            ListHost.Children.Add(CreateRow(entry.Name, entry.Url, entry.Id, true));
        }
    }

    private UIElement CreateRow(string nameText, string urlText, string key, bool canEdit)
    {
        var chipIconBrush = (Brush)FindResource("MeetingChipIconBrush");
        var nameBlock = new TextBlock
        {
            Text = nameText,
            FontSize = 14,
            Foreground = chipIconBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var urlBlock = new TextBlock
        {
            Text = urlText,
            FontSize = 13,
            Foreground = chipIconBrush,
            Opacity = 0.62,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // The key sits in Tag so that the shared Select_Click handler can tell which row was
        // clicked.
        var content = new Button
        {
            Tag = key,
            Style = (Style)FindResource("MeetingAiSelectButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Children = { nameBlock, urlBlock } }
        };
        content.Click += Select_Click;

        // Column 0 takes the remaining width for the select button, and AddChip appends one Auto
        // column per chip to its right.
        var row = new Grid { MinHeight = 44 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(content);

        AddChip(row, "ai_custom.login", (_, _) =>
        {
            // Built-in keys get a null name hint, while custom rows pass their display name.
            var hintName = AiAnswerModelOptions.IsBuiltInKey(key) ? null : nameText;
            _onLogin?.Invoke(urlText, key, hintName, this);
        });
        if (canEdit)
        {
            AddChip(row, "ai_custom.edit", Edit_Click, key);
            AddChip(row, "ai_custom.delete", Delete_Click, key);
        }

        // The comparison ignores case, so a key that differs only in case still highlights the
        // row.
        bool selected = string.Equals(_selectedKey, key, StringComparison.OrdinalIgnoreCase);
        var wrap = new Border
        {
            Background = selected ? new SolidColorBrush(Color.FromArgb(0x55, 0x3C, 0xCB, 0xE2)) : Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4, 4, 4, 4),
            Margin = new Thickness(0, 0, 0, 6),
            Child = row
        };
        return wrap;
    }

    private void AddChip(Grid row, string textKey, RoutedEventHandler click, string? tag = null)
    {
        // The new column's index equals the current column count. With only the star column (count
        // 1), the first chip goes to column 1 and the second to column 2.
        var columnIndex = row.ColumnDefinitions.Count;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var button = new Button
        {
            Style = (Style)FindResource("MeetingGlassChipButtonStyle"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = tag,
            Content = new TextBlock
            {
                Text = Localizer.GetString(textKey),
                FontSize = 13,
                Foreground = (Brush)FindResource("MeetingChipLabelBrush")
            }
        };
        button.Click += click;
        Grid.SetColumn(button, columnIndex);
        row.Children.Add(button);
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string key)
            return;

        // A custom key whose entry is no longer in the store is not selected, and the redraw
        // removes the stale row.
        if (!AiAnswerModelOptions.IsBuiltInKey(key) && !AiCustomModelStore.TryGet(key, out _))
        {
            RefreshList();
            return;
        }

        _selectedKey = AiAnswerModelOptions.NormalizeKey(key);
        _onSelect?.Invoke(_selectedKey);
        RefreshList();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string id)
            return;
        // If the entry was removed after the list was drawn, the row is stale and the list is just
        // redrawn.
        if (!AiCustomModelStore.TryGet(id, out var entry))
        {
            RefreshList();
            return;
        }
        _editingId = entry.Id;
        NameBox.Text = entry.Name;
        UrlBox.Text = entry.Url;
        // An earlier validation hint is hidden because the form now holds a stored entry.
        HintText.Visibility = Visibility.Collapsed;
        UpdateSaveButtonText();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string id)
            return;
        // A file that cannot be read is left as it is; the list is redrawn either way.
        try { AiCustomModelStore.Remove(id); } catch (Exception) { }
        // Clears the form when the deleted entry was the one being edited, so its values do not
        // remain there.
        if (string.Equals(_editingId, id, StringComparison.OrdinalIgnoreCase))
            ClearEditor();
        RefreshList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // The name must be 1 to 10 characters after trimming. "  abc  " becomes "abc" (3,
        // accepted), and an 11-character name is rejected. The URL must pass TryNormalizeUrl, and
        // its normalized form is what gets stored.
        if (name.Length == 0 || name.Length > 10 || !AiCustomModelStore.TryNormalizeUrl(UrlBox.Text, out var url))
        {
            HintText.Text = Localizer.GetString("ai_custom.invalid");
            HintText.Visibility = Visibility.Visible;
            return;
        }

        // If the edited entry has gone, Update returns false and the values are added as a new
        // entry rather than lost.
        // A file that cannot be read is not overwritten; the form then keeps the typed values.
        try
        {
            if (_editingId == null)
                AiCustomModelStore.Add(name, url);
            else if (!AiCustomModelStore.Update(_editingId, name, url))
                AiCustomModelStore.Add(name, url);
        }
        catch (Exception)
        {
            return;
        }

        // Reached only after a successful write, so the form and the list are reset together.
        ClearEditor();
        RefreshList();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e) => ClearEditor();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ClearEditor()
    {
        _editingId = null;
        NameBox.Text = "";
        UrlBox.Text = "";
        HintText.Visibility = Visibility.Collapsed;
        UpdateSaveButtonText();
    }

    private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero-sized cards are skipped because there is nothing to clip yet.
        if (sender is not FrameworkElement card
            || card.ActualWidth <= 0
            || card.ActualHeight <= 0)
        {
            return;
        }

        // Clips the card to a rectangle of its current render size with corner radii of 16, and
        // this is renewed on every size change.
        card.Clip = new RectangleGeometry(
            new Rect(card.RenderSize),
            16,
            16);
    }
}
