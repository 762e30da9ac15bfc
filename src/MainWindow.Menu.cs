/*
 * Localizes and runs the main window's popup menu: it sets every toolbar, selection-menu and menu
 * label from the localizer, and handles open, save and exit. It shows one side panel beside the
 * settings block at a time, either the AI model list or the board canvas settings, tracked in
 * `_menuSidePickerKind`. The AI list is rebuilt from the built-in keys plus the stored custom
 * entries. Each rebuilt button is hooked to the same real-mouse hover handler as the fixed menu
 * items. Choosing a model updates `_aiAnswerModelKey` and the portal name and URL fields, saves
 * the config, pushes the portal to the answer window, and relocalizes, which rebuilds the list so
 * the selected row is highlighted.
 */
using CalmeFen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.AiAnswer;
using CalmeFen.Courseware;
using CalmeFen.Ink;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>
    /// Hover fill for AI pick buttons, looked up once from resources on first use by
    /// `GetMenuPickHoverBrush` and cached.
    /// </summary>
    private SolidColorBrush? _menuPickHoverBrush;
    /// <summary>MinHeight lock of the settings block while a side panel is switched; 0 when unlocked.</summary>
    private double _menuSettingsRightBlockLockedMinHeight;
    /// <summary>
    /// Which side panel is shown next to the settings block; `None` hides both panels and collapses
    /// the extra column.
    /// </summary>
    private MenuSidePickerKind _menuSidePickerKind = MenuSidePickerKind.None;
    /// <summary>The one hover delegate hooked on every AI pick button, so a rebuild can unhook it.</summary>
    private EventHandler? _aiMenuHoverHandler;

    /// <summary>
    /// Re-reads every label from the localizer after a language change. Many named elements are
    /// null-checked because they may not exist. The whole body is one try block, so an exception
    /// partway leaves the labels after it in the old language; the error is only logged.
    /// </summary>
    private void RefreshUiLanguage()
    {
        try
        {
            MenuLabel.Text = Localizer.GetString("menu");
            DesktopLabel.Text = Localizer.GetString("toolbar.desktop");
            ShareLabel.Text = Localizer.GetString("toolbar.share");
            SelectLabel.Text = Localizer.GetString("toolbar.select");
            PenLabel.Text = Localizer.GetString("toolbar.pen");
            EraserLabel.Text = Localizer.GetString("toolbar.eraser");
            UndoLabel.Text = Localizer.GetString("toolbar.undo");
            RedoLabel.Text = Localizer.GetString("toolbar.redo");
            if (MoreLabel != null) MoreLabel.Text = Localizer.GetString("toolbar.more");
            if (MorePopupShapeLabel != null) MorePopupShapeLabel.Text = Localizer.GetString("toolbar.shape");
            if (MorePopupBoardInBoardLabel != null) MorePopupBoardInBoardLabel.Text = Localizer.GetString("toolbar.board_in_board");
            if (MorePopupRulerLabel != null) MorePopupRulerLabel.Text = Localizer.GetString("toolbar.ruler");
            if (MorePopupMagnifierLabel != null) MorePopupMagnifierLabel.Text = Localizer.GetString("toolbar.magnifier");
            RefreshCurtainLanguage();
            if (MorePopupTimerLabel != null) MorePopupTimerLabel.Text = Localizer.GetString("toolbar.timer");
            if (MorePopupRecordLabel != null) MorePopupRecordLabel.Text = Localizer.GetString("toolbar.record");
            if (MorePopupTextLabel != null) MorePopupTextLabel.Text = Localizer.GetString("toolbar.text");
            if (MorePopupExperimentLabel != null) MorePopupExperimentLabel.Text = Localizer.GetString("toolbar.experiment");
            if (ShapePickerTitleLabel != null) ShapePickerTitleLabel.Text = Localizer.GetString("toolbar.shape");
            if (RulerPickerTitleLabel != null) RulerPickerTitleLabel.Text = Localizer.GetString("toolbar.ruler");
            UpdateShapePickerPinVisual();
            UpdateRulerPickerPinVisual();
            if (TransferImageLabel != null) TransferImageLabel.Text = Localizer.GetString("toolbar.transfer_image");
            if (AiAnswerLabel != null) AiAnswerLabel.Text = Localizer.GetString("toolbar.answer");
            if (SelectionMenuColorLabel != null) SelectionMenuColorLabel.Text = Localizer.GetString("selection.menu.color");
            if (SelectionMenuFontLabel != null) SelectionMenuFontLabel.Text = Localizer.GetString("selection.menu.edit");
            if (SelectionMenuCopyLabel != null) SelectionMenuCopyLabel.Text = Localizer.GetString("selection.menu.copy");
            if (SelectionMenuDeleteLabel != null) SelectionMenuDeleteLabel.Text = Localizer.GetString("selection.menu.delete");
            if (SelectionMenuBringToFrontLabel != null)
                SelectionMenuBringToFrontLabel.Text = Localizer.GetString("selection.menu.bring_to_front");
            _floatingIconWindow?.RefreshToolbarLanguage();
            _boardInBoardPanel?.ApplyLanguage();
            _aiAnswerToolWindow?.ApplyChromeLanguage();
            NewLabel.Text = Localizer.GetString("toolbar.new");
            PrevPageLabel.Text = Localizer.GetString("toolbar.prev_page");
            NextPageLabel.Text = Localizer.GetString("toolbar.next_page");
            if (MenuOpenItemText != null) MenuOpenItemText.Text = Localizer.GetString("menu.open");
            if (MenuSaveItemText != null) MenuSaveItemText.Text = Localizer.GetString("menu.save");
            if (MenuSettingsItemText != null) MenuSettingsItemText.Text = Localizer.GetString("menu.software_settings");
            if (MenuBoardCanvasSettingsItemText != null) MenuBoardCanvasSettingsItemText.Text = Localizer.GetString("menu.board_canvas_settings");
            if (MenuBoardBgColorText != null) MenuBoardBgColorText.Text = Localizer.GetString("menu.bg_color");
            if (MenuBoardDualPenTitleText != null) MenuBoardDualPenTitleText.Text = Localizer.GetString("menu.dual_color_pen");
            if (MenuBoardFingerPenTitleText != null) MenuBoardFingerPenTitleText.Text = Localizer.GetString("menu.finger_pen_selection");
            if (PenPopupFingerEraseLabel != null) PenPopupFingerEraseLabel.Text = Localizer.GetString("pen.finger_erase");
            if (PenPopupFingerSelectLabel != null) PenPopupFingerSelectLabel.Text = Localizer.GetString("pen.finger_select");
            if (PenPopupFingerPageLabel != null) PenPopupFingerPageLabel.Text = Localizer.GetString("pen.finger_page");
            if (EraserSlideHintText != null) EraserSlideHintText.Text = Localizer.GetString("eraser.slide_clear");
            if (MenuBoardRotateEraserTitleText != null) MenuBoardRotateEraserTitleText.Text = Localizer.GetString("menu.rotate_eraser");
            if (MenuBoardPressureTitleText != null) MenuBoardPressureTitleText.Text = Localizer.GetString("menu.pressure_toggle");
            if (MenuBoardDualPenThresholdText != null) MenuBoardDualPenThresholdText.Text = Localizer.GetString("menu.dual_pen_threshold");
            if (MenuAiSettingsItemText != null) MenuAiSettingsItemText.Text = Localizer.GetString("menu.ai_settings");
            // The AI rows hold localized texts, so the list is rebuilt here rather than
            // relabelled. This also reapplies the selected-row fill.
            RebuildAiModelMenu();
            if (MenuExitItemText != null) MenuExitItemText.Text = Localizer.GetString("menu.exit");
            // The finger-mode layout is reapplied only while the pen flyout is visible.
            if (IsPenFlyoutOpen)
                PenPopup_ApplyFingerModeLayout();
            TimerFlyoutPanel?.ApplyLocalizedStrings();
            BottomToolbarHost?.RefreshBloomChevronDirection();
            UpdateStatusBadge();
            RefreshMenuPickSelectionBackgrounds();
            _meetingWindow?.ApplyLanguage();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: RefreshUiLanguage", ex);
        }
    }

    /// <summary>
    /// `FindResource` throws if the key is missing, so the resource must exist before the first AI
    /// hover.
    /// </summary>
    private SolidColorBrush GetMenuPickHoverBrush() =>
        _menuPickHoverBrush ??= (SolidColorBrush)FindResource("MenuPopupItemHoverBrush");

    /// <summary>與工具列「已選取」同源 <see cref="GetToolbarSelectedBrush"/>；AI 選單以 Tag 比對目前選項。</summary>
    private bool MenuPickBorderMatchesCurrentChoice(FrameworkElement fe)
    {
        // Only tagged buttons that sit directly in the AI picker host can match. Every other menu
        // item returns false and never shows the selected fill.
        if (fe.Tag is not string t)
            return false;
        // 僅 AI 浮層內的鈕參與：以 Tag 與目前的 _aiAnswerModelKey 比對。
        if (!ReferenceEquals(fe.Parent, MenuPopupAiPickerHost))
            return false;
        // The "add custom" row is never shown as selected. Other tags match the current key
        // ignoring case, so a tag of "ChatGPT" matches a key of "chatgpt".
        return !string.Equals(t, "ai_custom_add", StringComparison.Ordinal)
               && string.Equals(t, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyMenuPickBorderIdleBackground(FrameworkElement fe)
    {
        // This is the resting state after the mouse leaves: the selected brush for the current
        // model, transparent otherwise.
        Brush idle = MenuPickBorderMatchesCurrentChoice(fe) ? GetToolbarSelectedBrush() : Brushes.Transparent;
        Border? inner = null;
        // AI pick buttons built by `CreateAiMenuButton` carry their visible fill on an inner
        // Border, so that Border is painted instead of the button itself.
        if (fe is Button b && b.Content is Border innerButtonBorder)
            inner = innerButtonBorder;
        if (inner is not null)
            inner.Background = idle;
        else if (fe is Control c)
            c.Background = idle;
        else if (fe is Border border)
            border.Background = idle;
        else if (fe is Panel p)
            p.Background = idle;
    }

    /// <summary>氣泡開啟或 RebuildAiModelMenu 時同步 AI 浮層內鈕的底色（與滑鼠離開初值一致）。</summary>
    private void RefreshMenuPickSelectionBackgrounds()
    {
        // Only direct children of the AI host are visited; any non-FrameworkElement child is
        // skipped.
        if (MenuPopupAiPickerHost is null) return;
        foreach (object o in MenuPopupAiPickerHost.Children)
        {
            if (o is not FrameworkElement hit)
                continue;
            ApplyMenuPickBorderIdleBackground(hit);
        }
    }

    /// <summary>為選單各項註冊僅限真實滑鼠的 hover 底色。</summary>
    private void SetupMenuMouseOnlyHovers()
    {
        // These are the fixed menu items. The AI pick buttons are hooked separately each time
        // `RebuildAiModelMenu` creates them.
        HookRealMouseHoverForMenuItem(MenuPopupOpen);
        HookRealMouseHoverForMenuItem(MenuPopupSave);
        HookRealMouseHoverForMenuItem(MenuPopupAiSettings);
        HookRealMouseHoverForMenuItem(MenuPopupBoardCanvasSettings);
        HookRealMouseHoverForMenuItem(MenuPopupSettings);
        HookRealMouseHoverForMenuItem(MenuPopupExit);
        HookRealMouseHoverForMenuItem(MenuBoardDualPenThresholdBorder);
        HookRealMouseHoverForMenuItem(MenuBoardBgColorBorder);
        HookRealMouseHoverForMenuItem(MenuBoardFingerPenHost);
        HookRealMouseHoverForMenuItem(MenuBoardDualPenHost);
        HookRealMouseHoverForMenuItem(MenuBoardRotateEraserHost);
        HookRealMouseHoverForMenuItem(MenuBoardPressureHost);
    }

    /// <summary>將 <see cref="ToolbarMouseOnlyHover"/> 的 IsRealMouseHover 變更套用到 Host 內 Border 背景。</summary>
    private void HookRealMouseHoverForMenuItem(Button? host)
    {
        // A descriptor value-changed hook keeps the button referenced until it is removed. These
        // fixed items are hooked once and never unhooked.
        if (host is null) return;
        var dpd = DependencyPropertyDescriptor.FromProperty(
            ToolbarMouseOnlyHover.IsRealMouseHoverProperty,
            typeof(Button));
        dpd.AddValueChanged(host, OnMenuItemRealMouseHoverChanged);
    }

    /// <summary>
    /// Runs whenever the attached real-mouse hover flag flips on a hooked button. It paints the
    /// button's content container and never the button itself.
    /// </summary>
    private void OnMenuItemRealMouseHoverChanged(object? sender, EventArgs e)
    {
        if (sender is not Button host) return;
        bool active = ToolbarMouseOnlyHover.GetIsRealMouseHover(host);
        // Buttons whose content is not a FrameworkElement are ignored.
        if (host.Content is not FrameworkElement fe) return;

        // Exit has its own hover scheme: a tinted fill plus a changed icon and text colour. On
        // leave the foreground returns to plain black.
        if (host == MenuPopupExit)
        {
            ApplyBackgroundToContainer(fe, active ? (Brush)FindResource("MenuExitHoverBrush") : Brushes.Transparent);
            Brush foreground = active ? (Brush)FindResource("MenuExitHoverForegroundBrush") : Brushes.Black;
            if (MenuExitIcon != null) MenuExitIcon.Foreground = foreground;
            if (MenuExitItemText != null) MenuExitItemText.Foreground = foreground;
            return;
        }

        if (active)
        {
            if (IsAiPickButton(host))
            {
                // Hovering over the current model keeps the selected brush, so the highlight does
                // not flicker to the hover colour.
                if (MenuPickBorderMatchesCurrentChoice(host))
                {
                    ApplyBackgroundToContainer(fe, GetToolbarSelectedBrush());
                }
                else
                {
                    ApplyBackgroundToContainer(fe, GetMenuPickHoverBrush());
                }
            }
            else
            {
                // The fixed items look the hover brush up on every change rather than using the
                // cached copy.
                ApplyBackgroundToContainer(fe, (SolidColorBrush)FindResource("MenuPopupItemHoverBrush"));
            }
        }
        else
        {
            if (IsAiPickButton(host))
            {
                // On leave an AI button returns to the same resting fill that
                // `ApplyMenuPickBorderIdleBackground` would give it.
                ApplyBackgroundToContainer(fe, MenuPickBorderMatchesCurrentChoice(host)
                    ? GetToolbarSelectedBrush()
                    : Brushes.Transparent);
            }
            else
            {
                ApplyBackgroundToContainer(fe, Brushes.Transparent);
            }
        }
    }

    /// <summary>
    /// Border, Panel and Control are the only element types painted; any other content type is left
    /// unchanged.
    /// </summary>
    private void ApplyBackgroundToContainer(FrameworkElement fe, Brush? brush)
    {
        switch (fe)
        {
            case Border b:
                b.Background = brush;
                break;
            case Panel p:
                p.Background = brush;
                break;
            case Control c:
                c.Background = brush;
                break;
        }
    }

    /// <summary>
    /// Membership is decided by parent identity, so a button moved out of the host stops being
    /// treated as an AI pick.
    /// </summary>
    private bool IsAiPickButton(Button host) =>
        MenuPopupAiPickerHost != null && ReferenceEquals(host.Parent, MenuPopupAiPickerHost);

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // The "more" flyout is dismissed first, so the two popups are never open together.
        DismissMoreFlyoutIfOpen();
        if (MenuPopupRootBorder is null || MenuButton is null) return;

        if (IsMenuFlyoutOpen)
        {
            CloseMenuPopup();
            return;
        }

        // The menu always opens with no side panel and no height lock left over from the last time
        // it was shown.
        CloseMenuPickersAndLayoutLocks();
        SetMenuFlyoutOpen(true);
    }

    /// <summary>Opens a board document (.xsboard) in place of the current board, or imports courseware.</summary>
    private async void MenuPopupOpen_Click(object sender, RoutedEventArgs e)
    {
        // The menu is closed before the modal dialog opens.
        CloseMenuPopup();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localizer.GetString("menu.open"),
            Filter = Localizer.GetString("menu.open") + "|"
                + BoardDocumentFormats.OpenDialogFilterPattern + ";*.pdf;*.ppt;*.pptx",
        };
        if (dlg.ShowDialog(this) != true)
            return;
        string path = dlg.FileName;
        // Courseware is detected first and handed to the importer, which returns on its own
        // without touching the board path below.
        if (CoursewareFile.IsCourseware(path))
        {
            await ImportCoursewareFromPathAsync(path);
            return;
        }
        // Any other file type is ignored without a message.
        if (!BoardDocumentFormats.IsBoardDocumentPath(path))
            return;

        // The open board is replaced, so unsaved ink is offered for saving first, as the
        // courseware import does.
        if (DocumentHasAnyStrokeContent())
        {
            UnsavedPromptResult r = ShowUnsavedPrompt(
                Localizer.GetString("menu.open"),
                Localizer.GetString("dialog.unsaved_prompt"));
            // Cancel aborts the open. Save aborts only when saving fails. A discard answer falls
            // through and the ink is lost when the new document is applied.
            if (r == UnsavedPromptResult.Cancel) return;
            if (r == UnsavedPromptResult.Save && !await SaveCurrentDocumentAsync())
                return;
        }

        DocumentDto doc;
        try
        {
            // The file is read fully before anything is replaced. A read failure is logged and
            // reported, and the current board is left as it was.
            doc = XsboardStrokeSerializer.ReadDocument(path);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MenuPopupOpen_Click", ex);
            ShowAppPromptCooperatingWithAiAnswer(
                Localizer.GetString("message.open_fail"), Localizer.GetString("menu.open"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ApplyOpenDocument(doc, path);
    }

    private async void MenuPopupSave_Click(object sender, RoutedEventArgs e)
    {
        CloseMenuPopup();
        await SaveCurrentDocumentAsync();
    }

    private async void MenuPopupExit_Click(object sender, RoutedEventArgs e)
    {
        CloseMenuPopup();
        await RequestExitAsync();
    }

    // The selection menu and its colour panel are placed from their measured sizes, so a size
    // change places them again.
    private void SelectionActionMenu_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateSelectionActionMenu();

    private void SelectionColorPanel_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateSelectionActionMenu();

    private void CloseMenuPopup()
    {
        // Pickers and locks are cleared before the flyout is hidden, so the next open starts from
        // an unlocked layout.
        CloseMenuPickersAndLayoutLocks();
        SetMenuFlyoutOpen(false);
    }

    private void CloseMenuPickersAndLayoutLocks()
    {
        ClearMenuSettingsLayoutLocks();
        SetMenuSidePicker(MenuSidePickerKind.None);
    }

    /// <summary>
    /// 鎖住右側設定區塊目前的高度（只增不減），避免切換側欄時內容位置跳動。
    /// </summary>
    private void TryLockMenuSettingsRightBlockHeight()
    {
        // The grid is laid out synchronously so `ActualHeight` reflects the current side panel.
        if (MenuPopupSettingsRightBlockGrid == null) return;
        try
        {
            MenuPopupSettingsRightBlockGrid.UpdateLayout();
            double h = MenuPopupSettingsRightBlockGrid.ActualHeight;
            // A height of 1 or less means the grid has not been laid out yet or is collapsed, so
            // no lock is taken.
            if (h <= 1)
                return;
            // The lock only grows. If the board panel made the block 300 high and it later
            // measures 250, MinHeight stays 300.
            _menuSettingsRightBlockLockedMinHeight = Math.Max(_menuSettingsRightBlockLockedMinHeight, h);
            MenuPopupSettingsRightBlockGrid.MinHeight = _menuSettingsRightBlockLockedMinHeight;
        }
        catch (Exception)
        {
        }
    }

    private void ClearMenuSettingsLayoutLocks()
    {
        // Resetting the field to 0 lets the next lock start from a fresh measurement instead of
        // the older, larger one.
        _menuSettingsRightBlockLockedMinHeight = 0;
        MenuPopupSettingsRightBlockGrid?.ClearValue(FrameworkElement.MinHeightProperty);
    }

    /// <summary>Ai 與畫板設定側欄展開時撐開子選單欄寬，並顯示對應的浮層。</summary>
    private void SetMenuSidePicker(MenuSidePickerKind kind)
    {
        // The height is captured while the board panel is still laid out, before it is hidden, so
        // switching away keeps the block from shrinking.
        if (_menuSidePickerKind == MenuSidePickerKind.BoardDualPen && kind != MenuSidePickerKind.BoardDualPen)
        {
            TryLockMenuSettingsRightBlockHeight();
        }

        _menuSidePickerKind = kind;
        // The submenu column takes its natural width only while one of the two panels is shown,
        // and 0 otherwise.
        var fly = kind is MenuSidePickerKind.Ai or MenuSidePickerKind.BoardDualPen;
        if (MenuSettingsLanguageSubmenuColumn != null)
            MenuSettingsLanguageSubmenuColumn.Width =
                fly ? GridLength.Auto : new GridLength(0);
        if (MenuPopupAiPickerHost != null)
            MenuPopupAiPickerHost.Visibility = kind == MenuSidePickerKind.Ai
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (MenuPopupBoardPickerHost != null)
            MenuPopupBoardPickerHost.Visibility = kind == MenuSidePickerKind.BoardDualPen
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (kind == MenuSidePickerKind.Ai && MenuPopupAiPickerHost != null)
            UiFlow.MirrorTree(MenuPopupAiPickerHost);
        if (kind == MenuSidePickerKind.BoardDualPen && MenuPopupBoardPickerHost != null)
            UiFlow.MirrorTree(MenuPopupBoardPickerHost);

        if (kind == MenuSidePickerKind.BoardDualPen)
        {
            // 待排版完成後再量高度並鎖定
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(TryLockMenuSettingsRightBlockHeight));
        }
        else if (kind == MenuSidePickerKind.Ai && _menuSettingsRightBlockLockedMinHeight > 0 && MenuPopupSettingsRightBlockGrid != null)
        {
            // The Ai panel reuses a height locked earlier by the board panel, so switching between
            // the two keeps the block the same height.
            MenuPopupSettingsRightBlockGrid.MinHeight = _menuSettingsRightBlockLockedMinHeight;
        }

        if (kind == MenuSidePickerKind.Ai)
            RefreshMenuPickSelectionBackgrounds();
        if (IsMenuFlyoutOpen)
        {
            // The flyout is placed once now, then again after layout when a panel widened the
            // column, because the first placement uses the old width.
            UpdateMenuFlyoutPosition();
            if (fly)
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateMenuFlyoutPosition));
        }
    }

    public void SetTouchDetectCallback(Action<int>? callback) =>
        _hidInterconnectHost?.SetTouchDetectCallback(callback);

    private void MenuPopupBoardCanvasSettings_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not reach handlers above the menu item.
        e.Handled = true;
        // 同一區塊再點一次 → 收起側欄。
        SetMenuSidePicker(
            _menuSidePickerKind == MenuSidePickerKind.BoardDualPen
                ? MenuSidePickerKind.None
                : MenuSidePickerKind.BoardDualPen);
    }

    private void MenuBoardWhiteboardSettingToggle_Click(object sender, RoutedEventArgs e)
    {
        // The config is saved before the change is applied to the canvas.
        SaveConfig();
        // The argument is true only when the rotate-eraser toggle raised the click.
        ApplyRotateObjectEraserSettingToInkAdapters(sender == MenuBoardRotateEraserToggle);
        if (sender == MenuBoardDualPenToggle && MenuBoardDualPenToggle?.IsChecked != true)
        {
            // With dual pen turned off, a left pick of 1 is reset to 0 before the main pen is
            // reapplied.
            if (_penFlyoutLeftPick == 1)
                _penFlyoutLeftPick = 0;
            ApplyMainPenToInkCanvas();
        }
        else
        {
            ApplyLiveTaperUseDevicePressureFromMenu();
            // Every other toggle, and turning dual pen on, refreshes the pressure setting and the
            // wet-ink style instead.
            RefreshWetInkPenStyleSnapshot();
        }

        if (IsPenFlyoutOpen)
        {
            if (sender == MenuBoardDualPenToggle)
            {
                // The same reset is repeated against `IsBoardDualPenEnabled()`, so the flyout
                // never keeps a pick of 1 when that method reports dual pen as off.
                if (!IsBoardDualPenEnabled() && _penFlyoutLeftPick == 1)
                    _penFlyoutLeftPick = 0;
                PenPopup_ApplyFingerModeLayout();
                // Only picks 0 and 1 refresh the active slot UI.
                if (_penFlyoutLeftPick < 2)
                    PenPopup_RefreshActiveSlotUi();
                UpdatePenPopupDualPenButtonVisuals();
            }
            else
                PenPopup_ApplyFingerModeLayout();
        }
    }

    private void MenuBoardWhiteboardSettingRowHost_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The row's Tag picks the toggle. An unknown tag or a missing toggle makes the click a
        // no-op.
        if (sender is not FrameworkElement fe || fe.Tag is not string key)
            return;
        var toggle = key switch
        {
            "finger" => MenuBoardFingerPenToggle,
            "dual" => MenuBoardDualPenToggle,
            "rotate" => MenuBoardRotateEraserToggle,
            "pressure" => MenuBoardPressureToggle,
            _ => null
        };
        if (toggle is null)
            return;

        // 先切換勾選，再呼叫與切換 CheckBox 相同的處理。
        toggle.IsChecked = toggle.IsChecked != true;
        // A synthetic click event is passed so the shared handler sees the toggle as the sender,
        // which is how it chooses its branch.
        MenuBoardWhiteboardSettingToggle_Click(toggle, new RoutedEventArgs(ButtonBase.ClickEvent, toggle));
    }

    private void MenuPopupAiSettings_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Clicking the AI item again while its panel is open closes the panel.
        SetMenuSidePicker(
            _menuSidePickerKind == MenuSidePickerKind.Ai
                ? MenuSidePickerKind.None
                : MenuSidePickerKind.Ai);
    }

    private void MenuPopupPickAiModel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
            return;

        // The "add custom" row opens the custom model dialog instead of selecting a model.
        if (string.Equals(tag, "ai_custom_add", StringComparison.Ordinal))
        {
            // 先收起氣泡再開啟自訂模型對話框
            CloseMenuPopup();
            ShowAiCustomModelsDialog();
            return;
        }

        ApplyAiModelFromMenu(tag);
    }

    /// <summary>套用 <paramref name="key"/>（內建 Tag 或自訂條目 ID）；未知者改用預設。</summary>
    private void ApplyAiModelFromMenu(string key)
    {
        // The key is normalized before any comparison, so all checks below see the normalized
        // form.
        key = AiAnswerModelOptions.NormalizeKey(key);
        if (string.Equals(key, "ai_custom_add", StringComparison.Ordinal))
            return;

        // A key that is neither built in nor a stored custom entry falls back to the default key,
        // for example the ID of a custom entry that has been deleted.
        if (!AiAnswerModelOptions.IsBuiltInKey(key)
            && !AiCustomModelStore.TryGet(key, out _))
        {
            key = "doubao";
        }

        // Reselecting the current model, ignoring case, saves nothing and does not relocalize.
        if (string.Equals(key, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase))
            return;

        _aiAnswerModelKey = key;
        // This may itself reset the key to the default when the custom entry cannot be found, so
        // it must run before the config is saved.
        RememberSelectedAiPortal();
        if (!AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
            EndYieldZOrderToDoubaoPartner();
        SaveConfig();
        ApplySelectedAiPortalToWindow();
        // Relocalizing rebuilds the AI list, which moves the selected-row highlight to the new
        // key.
        RefreshUiLanguage();
    }

    /// <summary>
    /// Fills the portal name and URL fields from the current key. The app key clears both; the two
    /// built-in web keys set a fixed URL and no name; a custom key copies its stored entry.
    /// </summary>
    private void RememberSelectedAiPortal()
    {
        if (AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
        {
            _aiAnswerPortalName = "";
            _aiAnswerPortalUrl = "";
            return;
        }

        if (string.Equals(_aiAnswerModelKey, "doubao", StringComparison.OrdinalIgnoreCase))
        {
            _aiAnswerPortalName = "";
            _aiAnswerPortalUrl = "https://www.doubao.com/";
            return;
        }
        if (string.Equals(_aiAnswerModelKey, "chatgpt", StringComparison.OrdinalIgnoreCase))
        {
            _aiAnswerPortalName = "";
            _aiAnswerPortalUrl = "https://chatgpt.com/";
            return;
        }

        if (AiCustomModelStore.TryGet(_aiAnswerModelKey, out var entry))
        {
            _aiAnswerPortalName = entry.Name;
            _aiAnswerPortalUrl = entry.Url;
        }
        else
        {
            // An unknown custom key is replaced by the default, and the fields are filled to match
            // it.
            _aiAnswerModelKey = "doubao";
            _aiAnswerPortalName = "";
            _aiAnswerPortalUrl = "https://www.doubao.com/";
        }
    }

    /// <summary>
    /// Built-in keys always map to fixed URLs. A custom key uses the stored URL, and falls back to
    /// the default URL when that is blank.
    /// </summary>
    private string ResolveAiAnswerUrl()
    {
        if (AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
            return "https://www.doubao.com/";
        if (string.Equals(_aiAnswerModelKey, "doubao", StringComparison.OrdinalIgnoreCase))
            return "https://www.doubao.com/";
        if (string.Equals(_aiAnswerModelKey, "chatgpt", StringComparison.OrdinalIgnoreCase))
            return "https://chatgpt.com/";
        if (!string.IsNullOrWhiteSpace(_aiAnswerPortalUrl))
            return _aiAnswerPortalUrl;
        return "https://www.doubao.com/";
    }

    /// <summary>
    /// Returns null for any built-in key and for a blank stored name; only a custom entry with a
    /// non-blank name yields text.
    /// </summary>
    private string? ResolveAiAnswerDisplayName()
    {
        if (AiAnswerModelOptions.IsBuiltInKey(_aiAnswerModelKey))
            return null;
        if (!string.IsNullOrWhiteSpace(_aiAnswerPortalName))
            return _aiAnswerPortalName;
        return null;
    }

    private void ApplySelectedAiPortalToWindow()
    {
        // Does nothing when the answer window does not exist; the stored fields are applied later
        // by whatever creates it.
        if (_aiAnswerToolWindow is null) return;
        if (AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
        {
            // The app key is sent as a fixed key, with no display name.
            _aiAnswerToolWindow.ApplyPortalUrl(
                "https://www.doubao.com/",
                "doubao_app",
                null);
            return;
        }

        _aiAnswerToolWindow.ApplyPortalUrl(
            ResolveAiAnswerUrl(),
            _aiAnswerModelKey,
            ResolveAiAnswerDisplayName());
    }

    private void RebuildAiModelMenu()
    {
        if (MenuPopupAiPickerHost is null) return;
        // One delegate instance is kept so the same object can be removed from old buttons and
        // added to new ones.
        if (_aiMenuHoverHandler is null)
        {
            _aiMenuHoverHandler = OnMenuItemRealMouseHoverChanged;
        }
        var pdh = DependencyPropertyDescriptor.FromProperty(
            ToolbarMouseOnlyHover.IsRealMouseHoverProperty, typeof(Button));
        // Old buttons are unhooked before they are discarded, because the descriptor would
        // otherwise keep them referenced.
        foreach (Button b in _aiMenuPickButtons)
        {
            pdh.RemoveValueChanged(b, _aiMenuHoverHandler);
        }
        _aiMenuPickButtons.Clear();
        MenuPopupAiPickerHost.Children.Clear();

        // Row order is: the two built-in web models, then the custom entries in stored order, then
        // the app entry, then the "add custom" row, which is always last.
        List<(string Tag, string Text)> rows = new()
        {
            ("doubao", Localizer.GetString("toolbar.ai_model_doubao")),
            ("chatgpt", Localizer.GetString("toolbar.ai_model_chatgpt")),
        };
        foreach (var e in AiCustomModelStore.Load())
            rows.Add((e.Id, e.Name));
        rows.Add(("doubao_app", Localizer.GetString("toolbar.ai_model_doubao_app")));
        rows.Add(("ai_custom_add", Localizer.GetString("menu.ai_custom")));

        // There are always at least four rows, so the first and last rows are distinct. Only the
        // first rounds its top-right corner and only the last its bottom-right; rows in between
        // keep square corners.
        for (int i = 0; i < rows.Count; i++)
        {
            CornerRadius corner = default;
            if (i == 0)
                corner = new CornerRadius(0, 6, 0, 0);
            else if (i == rows.Count - 1)
                corner = new CornerRadius(0, 0, 6, 0);

            var item = CreateAiMenuButton(rows[i].Tag, rows[i].Text, corner);
            MenuPopupAiPickerHost.Children.Add(item);
            // The new buttons get the same handler as the fixed items, but they are also recorded
            // so the next rebuild can unhook them.
            pdh.AddValueChanged(item, _aiMenuHoverHandler);
            _aiMenuPickButtons.Add(item);
        }

        // The selected fill is applied before mirroring, so the current model is highlighted as
        // soon as the list is shown.
        RefreshMenuPickSelectionBackgrounds();
        UiFlow.MirrorTree(MenuPopupAiPickerHost);
    }

    private Button CreateAiMenuButton(string tag, string text, CornerRadius corner)
    {
        // Long custom names are trimmed with an ellipsis rather than widening the panel.
        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        UIElement content = textBlock;
        // Only the "add custom" row gets a second column holding a chevron, with the text in the
        // star column.
        if (string.Equals(tag, "ai_custom_add", StringComparison.Ordinal))
        {
            var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var chevron = new FluentIcon
            {
                Icon = "chevronRight",
                Tag = "mirror-rtl",
                FontSize = 12,
                Foreground = Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(chevron, 1);
            row.Children.Add(textBlock);
            row.Children.Add(chevron);
            content = row;
        }

        // The fill lives on this Border, which is why the hover and idle code paint the button's
        // content rather than the button.
        var border = new Border
        {
            Padding = new Thickness(12),
            MinHeight = 60,
            Background = Brushes.Transparent,
            CornerRadius = corner,
            Child = content
        };

        var button = new Button
        {
            Padding = new Thickness(0),
            MinHeight = 60,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)FindResource("MenuFlyoutHostButtonStyle"),
            Tag = tag,
            Content = border
        };
        // Every row shares one click handler, which tells the rows apart by their Tag.
        button.Click += MenuPopupPickAiModel_Click;
        return button;
    }

}
