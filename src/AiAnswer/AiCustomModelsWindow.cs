/*
 * Shows a dialog that lists two fixed built-in models followed by the user entries read from
 * AiCustomModelStore, and lets the user add, edit and delete those user entries through one shared
 * name and URL editor. The row whose key matches the key passed to the constructor is highlighted.
 * _editingId decides whether Save adds a new entry or updates an existing one, and ClearEditor
 * resets it together with the input boxes and the hint. After each change to the store,
 * RefreshList rebuilds every row from the store instead of patching existing rows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen.AiAnswer;

/// <summary>
/// 自定义 AI 模型的管理窗口：列出内置与已添加的模型，并支持添加、编辑、删除自定义模型。
/// </summary>
public partial class AiCustomModelsWindow : Window
{
    /// <summary>
    /// Normalized once at construction, then compared case-insensitively with each row key to pick
    /// the highlighted row.
    /// </summary>
    private readonly string _selectedKey;
    /// <summary>
    /// Null means the editor is in add mode; otherwise it holds the id of the entry being edited
    /// and makes Save update that entry.
    /// </summary>
    private string? _editingId;

    public AiCustomModelsWindow(string selectedKey)
    {
        // Set before RefreshList runs because CreateRow reads it for highlighting.
        _selectedKey = AiAnswerModelOptions.NormalizeKey(selectedKey);
        // Must run before ApplyLanguage and RefreshList, which both use the named controls it
        // creates.
        InitializeComponent();
        ApplyLanguage();
        RefreshList();
        ClickGuard.AttachDialogTree(this);
    }

    private void ApplyLanguage()
    {
        TitleTextBlock.Text = Localizer.GetString("ai_custom.title");
        NameLabel.Text = Localizer.GetString("ai_custom.name");
        UrlLabel.Text = Localizer.GetString("ai_custom.url");
        CloseButton.Content = Localizer.GetString("ai_custom.close");
        CancelEditButton.Content = Localizer.GetString("ai_custom.cancel_edit");
        UpdateSaveButtonText();
    }

    /// <summary>
    /// Called after each change to _editingId so the Save label and the Cancel button's visibility
    /// always match the current mode.
    /// </summary>
    private void UpdateSaveButtonText()
    {
        SaveButton.Content = _editingId == null
            ? Localizer.GetString("ai_custom.add")
            : Localizer.GetString("ai_custom.save");
        CancelEditButton.Visibility = _editingId == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Built-in rows use canEdit false, so they have no Edit or Delete buttons, but their keys
    /// still let them be highlighted like custom rows.
    /// </summary>
    private void RefreshList()
    {
        ListHost.Children.Clear();
        ListHost.Children.Add(CreateRow(
            Localizer.GetString("toolbar.ai_model_doubao"), "https://www.doubao.com/",
            "doubao", canEdit: false));
        ListHost.Children.Add(CreateRow(
            Localizer.GetString("toolbar.ai_model_chatgpt"), "https://chatgpt.com/",
            "chatgpt", canEdit: false));

        var entries = AiCustomModelStore.Load();
        // The empty message appears only when the store has no entries, and it follows the two
        // built-in rows.
        if (entries.Count == 0)
        {
            ListHost.Children.Add(new TextBlock
            {
                Text = Localizer.GetString("ai_custom.empty"),
                FontSize = 13,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            });
        }

        foreach (var entry in entries)
            ListHost.Children.Add(CreateRow(entry.Name, entry.Url, entry.Id, canEdit: true));
    }

    /// <summary>
    /// The name and URL share a star-width column, and editable rows add two Auto columns for the
    /// buttons. The key is stored in each button's Tag so the click handlers know which entry to
    /// act on.
    /// </summary>
    private UIElement CreateRow(string nameText, string urlText, string key, bool canEdit)
    {
        var nameBlock = new TextBlock
        {
            Text = nameText,
            FontSize = 14,
            Foreground = Brushes.Black,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var urlBlock = new TextBlock
        {
            Text = urlText,
            FontSize = 13,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameBlock, urlBlock },
        };

        var grid = new Grid { MinHeight = 36 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(info);

        if (canEdit)
        {
            var editButton = new Button
            {
                Content = Localizer.GetString("ai_custom.edit"),
                Style = (Style)FindResource("DefaultButtonStyle"),
                FontSize = 14,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = key,
            };
            editButton.Click += Edit_Click;

            var deleteButton = new Button
            {
                Content = Localizer.GetString("ai_custom.delete"),
                Style = (Style)FindResource("DefaultButtonStyle"),
                FontSize = 14,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = key,
            };
            deleteButton.Click += Delete_Click;

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(editButton, 1);
            Grid.SetColumn(deleteButton, 2);
            grid.Children.Add(editButton);
            grid.Children.Add(deleteButton);
        }

        // OrdinalIgnoreCase means a difference only in letter case still highlights the row.
        var isSelected = string.Equals(_selectedKey, key, StringComparison.OrdinalIgnoreCase);
        var rowBorder = new Border
        {
            Background = isSelected
                ? (Brush)FindResource("ToolbarButtonSelectedBrush")
                : Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 4, 4),
            Child = grid,
        };

        // Each row is followed by a one-pixel divider, so the last row also has a divider below
        // it.
        var container = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        container.Children.Add(rowBorder);
        container.Children.Add(new Border
        {
            Height = 1,
            Background = (Brush)FindResource("DividerBrush"),
            Margin = new Thickness(0, 10, 0, 0),
        });
        return container;
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from controls without a string Tag are ignored. If the entry has left the store,
        // the list is rebuilt to remove the stale row.
        if (sender is not Button button || button.Tag is not string id) return;
        if (!AiCustomModelStore.TryGet(id, out var entry))
        {
            RefreshList();
            return;
        }

        _editingId = entry.Id;
        NameBox.Text = entry.Name;
        UrlBox.Text = entry.Url;
        // Hides any earlier validation message when the editor switches to another entry.
        HintText.Visibility = Visibility.Collapsed;
        UpdateSaveButtonText();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string id) return;
        // A file that cannot be read is left as it is; the list is rebuilt either way.
        try { AiCustomModelStore.Remove(id); } catch (Exception) { }
        // If the deleted entry was open in the editor, the editor goes back to add mode.
        if (string.Equals(_editingId, id, StringComparison.OrdinalIgnoreCase))
            ClearEditor();
        RefreshList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed name must have 1 to 10 characters. For example, "  Kimi  " becomes "Kimi"
        // with 4 characters and passes, while an 11-character name fails. The URL must pass
        // TryNormalizeUrl, and its normalized form is the value that gets stored.
        var name = NameBox.Text.Trim();
        if (name.Length == 0 || name.Length > 10 || !AiCustomModelStore.TryNormalizeUrl(UrlBox.Text, out var url))
        {
            HintText.Text = Localizer.GetString("ai_custom.invalid");
            HintText.Visibility = Visibility.Visible;
            return;
        }

        // Update returns false when the entry no longer exists, for example if it was deleted
        // meanwhile. The input is then added as a new entry instead of being lost.
        // A file that cannot be read is not overwritten; the editor then keeps the typed values.
        try
        {
            if (_editingId == null) AiCustomModelStore.Add(name, url);
            else if (!AiCustomModelStore.Update(_editingId, name, url)) AiCustomModelStore.Add(name, url);
        }
        catch (Exception)
        {
            // After a failed write, no hint is shown and the list is not rebuilt.
            return;
        }

        // The editor is cleared and the list rebuilt only after a successful write.
        ClearEditor();
        RefreshList();
    }

    /// <summary>
    /// Leaves edit mode without changing the store.
    /// </summary>
    private void CancelEdit_Click(object sender, RoutedEventArgs e) => ClearEditor();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Used after a save, a cancel, and the deletion of the entry being edited, so all three leave
    /// the editor in the same empty add mode.
    /// </summary>
    private void ClearEditor()
    {
        _editingId = null;
        NameBox.Text = "";
        UrlBox.Text = "";
        HintText.Visibility = Visibility.Collapsed;
        UpdateSaveButtonText();
    }
}
