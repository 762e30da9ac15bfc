/*
 * Shows a modal settings dialog whose Result* properties carry the chosen language, share folder,
 * share mode, run-at-startup flag and cloud-board annotation flag back to the caller. The
 * constructor seeds those properties from the caller's values, and OnLoaded copies them into the
 * controls once the XAML has been built. OK reads the controls back into the properties and closes
 * with DialogResult true. Cancel closes with false, so the properties keep their seeded values. An
 * empty share path falls back to a "UserFile" folder on the desktop, both when seeding and when
 * confirming.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Forms;
using CalmeFen.Share;

namespace CalmeFen;

/// <summary>
/// 会议模式设置窗口：语言切换 + 分享路径设置
/// </summary>
public partial class MeetingSettingsWindow : Window
{
    /// <summary>
    /// Re-entry guard for OnBrowseClicked: a second click while the folder picker is open returns
    /// at once, and the finally block always clears the flag.
    /// </summary>
    private bool _browseOpen;

    /// <summary>
    /// Each Result* property holds the constructor's value until OnOkClicked overwrites it.
    /// </summary>
    public string? ResultLanguage { get; private set; }
    public string? ResultShareFolderPath { get; private set; }
    public ShareMode ResultShareMode { get; private set; }
    public bool ResultRunAtStartup { get; private set; }
    public bool ResultCloudBoardAnnotation { get; private set; }

    public MeetingSettingsWindow(string? currentLanguage, string? currentShareFolderPath, ShareMode shareMode,
        bool runAtStartup, bool cloudBoardAnnotation)
    {
        ResultLanguage = Localizer.NormalizeLanguage(currentLanguage);
        ResultShareMode = shareMode;
        ResultRunAtStartup = runAtStartup;
        ResultCloudBoardAnnotation = cloudBoardAnnotation;
        // A null or whitespace-only path becomes the default folder, and any other path is
        // trimmed, e.g. "  D:\Share " becomes "D:\Share".
        ResultShareFolderPath = string.IsNullOrWhiteSpace(currentShareFolderPath)
            ? GetDefaultShareFolderPath()
            : currentShareFolderPath.Trim();

        // The Result values are set before InitializeComponent, and the controls only receive them
        // in OnLoaded.
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the setup below run once, even if Loaded is raised again.
        Loaded -= OnLoaded;

        ApplyLanguage();

        if (LanguagePicker != null)
        {
            // The picker gets its flyout host before PopulateLanguageCombo hands it items.
            LanguagePicker.FlyoutHost = GlassFlyoutHost;
        }

        PopulateLanguageCombo();

        if (ShareFolderPathTextBox != null)
        {
            ShareFolderPathTextBox.Text = ResultShareFolderPath;
        }

        if (ShareModeLanRadio != null && ShareModeCloudRadio != null)
        {
            // Any mode other than Lan checks the cloud radio.
            if (ResultShareMode == ShareMode.Lan)
            {
                ShareModeLanRadio.IsChecked = true;
            }
            else
            {
                ShareModeCloudRadio.IsChecked = true;
            }
        }

        if (RunAtStartupCheckBox != null)
        {
            RunAtStartupCheckBox.IsChecked = ResultRunAtStartup;
        }

        if (CloudBoardAnnotationCheckBox != null)
        {
            CloudBoardAnnotationCheckBox.IsChecked = ResultCloudBoardAnnotation;
        }

        BottomToolbarControl.WireButton(OkButton, OnOkClicked);
        BottomToolbarControl.WireButton(CancelButton, OnCancelClicked);
        BottomToolbarControl.WireButton(BrowseButton, OnBrowseClicked);
        BottomToolbarControl.WireButton(CustomModelButton, OnCustomModelClicked);
        // ClickGuard gets the two collector methods as delegates rather than fixed lists, so it
        // can gather the buttons and inputs again when it needs them.
        ClickGuard.AttachMeetingDialog(this, GetSettingsClickButtons, GetSettingsInputElements);

        ShareDialogChrome.WireModalDialogCursorManagement(this);

        if (TitleBar != null)
        {
            ShareDialogChrome.WireTitleBarDrag(this, TitleBar);
        }
    }

    private void ApplyLanguage()
    {
        // The window title and the visible title text use the same localization key.
        Title = Localizer.GetString("meeting.edge.settings");

        if (TitleText != null)
        {
            TitleText.Text = Localizer.GetString("meeting.edge.settings");
        }

        if (LanguageSectionHeader != null)
        {
            LanguageSectionHeader.Text = Localizer.GetString("settings.language_section");
        }

        if (LanguageLabel != null)
        {
            LanguageLabel.Text = Localizer.GetString("settings.language");
        }

        if (StorageSectionHeader != null)
        {
            StorageSectionHeader.Text = Localizer.GetString("settings.storage_path_section");
        }

        if (SharePathLabel != null)
        {
            SharePathLabel.Text = Localizer.GetString("settings.share_folder_path");
        }

        if (BrowseLabel != null)
        {
            BrowseLabel.Text = Localizer.GetString("dialog.browse");
        }

        if (ShareModeSectionHeader != null)
        {
            ShareModeSectionHeader.Text = Localizer.GetString("meeting.settings.share_mode_section");
        }

        if (ShareModeCloudRadio != null)
        {
            ShareModeCloudRadio.Content = Localizer.GetString("settings.share_mode_internet");
        }

        if (ShareModeLanRadio != null)
        {
            ShareModeLanRadio.Content = Localizer.GetString("settings.share_mode_lan");
        }

        if (RunAtStartupSectionHeader != null)
        {
            RunAtStartupSectionHeader.Text = Localizer.GetString("settings.run_at_startup_section");
        }

        if (RunAtStartupCheckBox != null)
        {
            RunAtStartupCheckBox.Content = Localizer.GetString("settings.run_at_startup");
        }

        if (AiModelSectionHeader != null)
        {
            AiModelSectionHeader.Text = Localizer.GetString("meeting.settings.ai_section");
        }

        if (CustomModelLabel != null)
        {
            CustomModelLabel.Text = Localizer.GetString("meeting.settings.custom_model");
        }

        if (CloudBoardSectionHeader != null)
        {
            CloudBoardSectionHeader.Text = Localizer.GetString("meeting.settings.cloud_board_section");
        }

        if (CloudBoardAnnotationCheckBox != null)
        {
            CloudBoardAnnotationCheckBox.Content = Localizer.GetString("meeting.settings.cloud_board_annotation");
        }

        if (OkLabel != null)
        {
            OkLabel.Text = Localizer.GetString("dialog.ok");
        }

        if (CancelLabel != null)
        {
            CancelLabel.Text = Localizer.GetString("dialog.cancel");
        }
    }

    /// <summary>
    /// Adds one enabled item for each code in Localizer.SupportedLanguages, labelled with that
    /// language's display name. SelectedValue is set after SetItems so that it can match one of the
    /// items just added.
    /// </summary>
    private void PopulateLanguageCombo()
    {
        if (LanguagePicker == null)
        {
            return;
        }

        var items = new List<SettingsFlyoutPickerItem>();
        foreach (var code in Localizer.SupportedLanguages)
        {
            items.Add(new SettingsFlyoutPickerItem(
                code,
                Localizer.GetLanguageDisplayName(code),
                isEnabled: true));
        }

        LanguagePicker.SetItems(items);
        LanguagePicker.SelectedValue = ResultLanguage;
    }

    /// <summary>
    /// Returns the dialog's buttons that exist, in the order OK, Cancel, Browse, custom model. The
    /// flyout host then appends its own buttons.
    /// </summary>
    private IReadOnlyList<System.Windows.Controls.Button> GetSettingsClickButtons()
    {
        var buttons = new List<System.Windows.Controls.Button>();
        if (OkButton != null)
        {
            buttons.Add(OkButton);
        }

        if (CancelButton != null)
        {
            buttons.Add(CancelButton);
        }

        if (BrowseButton != null)
        {
            buttons.Add(BrowseButton);
        }

        if (CustomModelButton != null)
        {
            buttons.Add(CustomModelButton);
        }

        GlassFlyoutHost?.CollectClickButtons(buttons);

        return buttons;
    }

    /// <summary>
    /// Returns the input controls that exist: the path box, both radios, both check boxes and the
    /// language picker.
    /// </summary>
    private IReadOnlyList<FrameworkElement> GetSettingsInputElements()
    {
        var inputs = new List<FrameworkElement>();
        if (ShareFolderPathTextBox != null)
        {
            inputs.Add(ShareFolderPathTextBox);
        }

        if (ShareModeCloudRadio != null)
        {
            inputs.Add(ShareModeCloudRadio);
        }

        if (ShareModeLanRadio != null)
        {
            inputs.Add(ShareModeLanRadio);
        }

        if (RunAtStartupCheckBox != null)
        {
            inputs.Add(RunAtStartupCheckBox);
        }

        if (CloudBoardAnnotationCheckBox != null)
        {
            inputs.Add(CloudBoardAnnotationCheckBox);
        }

        if (LanguagePicker != null)
        {
            inputs.Add(LanguagePicker);
        }

        return inputs;
    }

    private void OnCustomModelClicked(object sender, RoutedEventArgs e)
    {
        // The click does nothing unless the application's main window is a MainWindow.
        if (System.Windows.Application.Current?.MainWindow is not MainWindow main)
        {
            return;
        }

        main.ShowMeetingAiModelsDialog(this);
    }

    private void OnBrowseClicked(object sender, RoutedEventArgs e)
    {
        if (_browseOpen)
        {
            return;
        }

        _browseOpen = true;
        try
        {
            // The picker starts at the trimmed text-box path. The default folder is used only when
            // the text box or its text is null, so an empty text box gives an empty starting path.
            using var dialog = new FolderBrowserDialog
            {
                Description = Localizer.GetString("settings.share_folder_path"),
                SelectedPath = ShareFolderPathTextBox?.Text?.Trim() ?? GetDefaultShareFolderPath(),
            };

            // 以本窗口句柄作为文件夹选择对话框的 owner
            var ownerHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // Wraps the WPF window's handle in IWin32Window so the WinForms dialog can take this
            // window as its owner. EnsureHandle creates the handle if none exists yet.
            var owner = new FolderDialogOwner(ownerHandle);
            // The text box changes only when the picker returns OK. Cancelling the picker leaves
            // the typed path as it was.
            if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK && ShareFolderPathTextBox != null)
            {
                ShareFolderPathTextBox.Text = dialog.SelectedPath;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failed browse leaves the settings dialog
            // open and unchanged.
            CrashLogger.LogException("MeetingSettings: ShareFolder browse", ex);
        }
        finally
        {
            _browseOpen = false;
        }
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // The picked language is accepted only if it is non-empty and listed in
        // SupportedLanguages. Otherwise ResultLanguage keeps the normalized value from the
        // constructor.
        var selectedLang = LanguagePicker?.SelectedValue as string;
        if (!string.IsNullOrEmpty(selectedLang) &&
            Array.IndexOf(Localizer.SupportedLanguages, selectedLang) >= 0)
        {
            ResultLanguage = selectedLang;
        }

        // Applies the same fallback as the constructor: a blank path becomes the default folder,
        // and any other path is trimmed.
        ResultShareFolderPath = string.IsNullOrWhiteSpace(ShareFolderPathTextBox?.Text)
            ? GetDefaultShareFolderPath()
            : ShareFolderPathTextBox!.Text.Trim();

        // Lan is chosen only when its radio is checked. Every other case, including missing
        // radios, gives Cloud.
        ResultShareMode = ShareModeLanRadio?.IsChecked == true ? ShareMode.Lan : ShareMode.Cloud;
        // A null IsChecked or a missing check box counts as false.
        ResultRunAtStartup = RunAtStartupCheckBox?.IsChecked == true;
        ResultCloudBoardAnnotation = CloudBoardAnnotationCheckBox?.IsChecked == true;

        // Setting DialogResult before Close is what makes the caller's ShowDialog return true.
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Combines the current user's desktop folder with "UserFile", giving &lt;Desktop&gt;\UserFile.
    /// </summary>
    private static string GetDefaultShareFolderPath()
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "UserFile");
    }

    private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skips zero sizes. The clip is rebuilt on every size change so that its 16-pixel corner
        // radius follows the card's new bounds.
        if (sender is FrameworkElement fe && fe.ActualWidth > 0 && fe.ActualHeight > 0)
        {
            // 卡片圆角裁剪（16px）
            fe.Clip = new System.Windows.Media.RectangleGeometry(new Rect(fe.RenderSize), 16, 16);
        }
    }

    /// <summary>
    /// Minimal IWin32Window wrapper around a raw window handle, used only as the
    /// FolderBrowserDialog owner.
    /// </summary>
    private sealed class FolderDialogOwner : System.Windows.Forms.IWin32Window
    {
        public FolderDialogOwner(nint handle) => Handle = handle;
        public nint Handle { get; }
    }
}
