using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.BoardInBoard;
using CalmeFen.Ink;
using CalmeFen.Ruler;
using MediaImage = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CalmeFen;

/// <summary>
/// The board window's view: builds every element that MainWindow.LayoutFields declares, in its plainest
/// working form. The board layers fill the window; the toolbars sit at the bottom; each flyout root
/// is built here and mounted into <see cref="PenFlyoutOverlay"/> when it opens.
/// </summary>
public partial class MainWindow
{
    static readonly Brush ChromeFill = Frozen(Colors.White);
    static readonly Brush ChromeRim = Frozen(Color.FromArgb(0x33, 0, 0, 0));
    static readonly Brush ChromeText = Frozen(Color.FromRgb(0x1F, 0x1F, 0x1F));
    static readonly Brush SelectionBlue = Frozen(Color.FromRgb(0x1E, 0x88, 0xE5));
    // The pen flyout and the shape and ruler pickers are dark cards: their code paints their icons,
    // pins and labels white or #E0E0E0.
    static readonly Brush DarkChromeFill = Frozen(Color.FromRgb(0x2D, 0x2F, 0x33));
    static readonly Brush DarkChromeRail = Frozen(Color.FromRgb(0x1F, 0x20, 0x23));
    static readonly Brush DarkChromeRim = Frozen(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    static readonly Brush DarkChromeText = Frozen(Color.FromRgb(0xE0, 0xE0, 0xE0));

    /// <summary>The twelve palette colours of the pen flyout and the selection colour panel, in their fields' order.</summary>
    static readonly (string Name, Color Color)[] PaletteColors =
    {
        ("White", Colors.White), ("Red", Color.FromRgb(0xE5, 0x39, 0x35)), ("Black", Color.FromRgb(0x21, 0x21, 0x21)),
        ("Orange", Color.FromRgb(0xFB, 0x8C, 0x00)), ("Yellow", Color.FromRgb(0xFD, 0xD8, 0x35)), ("DarkBlue", Color.FromRgb(0x1A, 0x23, 0x7E)),
        ("Blue", Color.FromRgb(0x1E, 0x88, 0xE5)), ("DarkGreen", Color.FromRgb(0x2E, 0x7D, 0x32)), ("LightGreen", Color.FromRgb(0x7C, 0xB3, 0x42)),
        ("Pink", Color.FromRgb(0xEC, 0x40, 0x7A)), ("Teal", Color.FromRgb(0x00, 0x89, 0x7B)), ("Gray", Color.FromRgb(0x9E, 0x9E, 0x9E)),
    };

    static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    static Border FlyoutRoot(UIElement child, bool dark = false) => new()
    {
        Background = dark ? DarkChromeFill : ChromeFill,
        BorderBrush = dark ? DarkChromeRim : ChromeRim,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(8),
        Child = child,
    };

    /// <summary>
    /// A toolbar flyout's root: a transparent ring of PopupGlowPaddingDip (the glow's blur) around its
    /// card, which the placement code counts on and whose Child Border the SizeChanged handlers clip.
    /// </summary>
    static Border FlyoutRing(Border card) => new() { Padding = new Thickness(PopupGlowPaddingDip), Child = card };

    static TextBlock ChromeLabel(string key, double size = 13) => new()
    {
        Text = Localizer.GetString(key),
        FontSize = size,
        Foreground = ChromeText,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    static FluentIcon Glyph(string icon, double size = 18) => new()
    {
        Icon = icon,
        FontSize = size,
        Foreground = ChromeText,
        VerticalAlignment = VerticalAlignment.Center,
    };

    static Button FlatButton(object content, double width = double.NaN, double height = double.NaN) => new()
    {
        Content = content,
        Width = width,
        Height = height,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(6),
        Cursor = Cursors.Hand,
        Focusable = false,
    };

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in children)
            row.Children.Add(c);
        return row;
    }

    static Path IconPath(string icon) => new()
    {
        Data = FluentIconData.Geometry(icon),
        Fill = ChromeText,
        Width = 20,
        Height = 20,
        Stretch = Stretch.Uniform,
    };

    /// <summary>Builds the view, puts it into the window and wires its handlers.</summary>
    private void BuildLayout()
    {
        BuildBoardLayers();
        BuildSelectionChrome();
        BuildWindowChrome();
        BuildMenuPopup();
        BuildEraserClearPopup();
        BuildPenPopup();
        BuildMorePopup();
        BuildPickerPopups();
        Content = RootGrid;
        AttachLayoutEventHandlers();
    }

    private void BuildBoardLayers()
    {
        PageBackgroundImage = new MediaImage { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        BoardGridCanvas = new Canvas { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        PageImageCanvas = new Canvas();
        PageTextCanvas = new Canvas();
        HidBackgroundInkCanvas = new InkCanvas { Background = Brushes.Transparent, IsHitTestVisible = false, Focusable = false };
        MainInkCanvas = new XsInkCanvas { Background = Brushes.Transparent };
        PageImageForegroundCanvas = new Canvas();
        PageTextForegroundCanvas = new Canvas();
        HidDividerOverlay = new Canvas { IsHitTestVisible = false };
        EraserCursorRectRotate = new RotateTransform();
        EraserCursorEllipse = new Ellipse { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        EraserCursorRect = new Rectangle
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            RenderTransform = EraserCursorRectRotate,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        InkEraserRectPreviewChrome.ApplyHidContourChrome(EraserCursorEllipse);
        InkEraserRectPreviewChrome.ApplyHidContourChrome(EraserCursorRect);
        InkOverlayCanvas = new Canvas { IsHitTestVisible = false, Children = { EraserCursorEllipse, EraserCursorRect } };
        SelectionOverlayCanvas = new SelectionOverlayCanvas { Background = Brushes.Transparent, IsHitTestVisible = false };
        RulerOverlayCanvas = new RulerOverlayCanvas();

        // Back to front: page background, grid, images and texts under the ink, then the board's
        // own ink, the foreground images and texts, and the overlays.
        MainInkCanvasHost = new Grid
        {
            ClipToBounds = true,
            Children =
            {
                PageBackgroundImage, BoardGridCanvas, PageImageCanvas, PageTextCanvas,
                HidBackgroundInkCanvas, MainInkCanvas, PageImageForegroundCanvas, PageTextForegroundCanvas,
                HidDividerOverlay, InkOverlayCanvas, SelectionOverlayCanvas, RulerOverlayCanvas,
            },
        };
        BoardInBoardOverlayHost = new BoardInBoardOverlayCanvas();
        RootGrid = new Grid { Children = { MainInkCanvasHost, BoardInBoardOverlayHost } };
    }

    private void BuildSelectionChrome()
    {
        static Ellipse HandleDot() => new()
        {
            Width = 14,
            Height = 14,
            Fill = Brushes.White,
            Stroke = SelectionBlue,
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
        };

        SelectionLassoPolyline = new Polyline { Stroke = SelectionBlue, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
        SelectionBoundsRect = new Rectangle { Stroke = SelectionBlue, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        SelectionBoundsRotatedPolyline = new Polyline { Stroke = SelectionBlue, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        SelectionHandleTL = HandleDot();
        SelectionHandleTR = HandleDot();
        SelectionHandleBL = HandleDot();
        SelectionHandleBR = HandleDot();
        SelectionRotateStem = new Line { Stroke = SelectionBlue, StrokeThickness = 1.5, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        SelectionHandleRotate = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Brushes.White,
            BorderBrush = SelectionBlue,
            BorderThickness = new Thickness(2),
            Child = new FluentIcon { Icon = "rotateClockwise", FontSize = 14, Foreground = SelectionBlue },
            Visibility = Visibility.Collapsed,
        };

        Button MenuItem(string icon, string key, out TextBlock label)
        {
            label = ChromeLabel(key, 12);
            var stack = new StackPanel { Children = { new FluentIcon { Icon = icon, FontSize = 18, Foreground = ChromeText, HorizontalAlignment = HorizontalAlignment.Center }, label } };
            label.HorizontalAlignment = HorizontalAlignment.Center;
            return FlatButton(stack, 56);
        }

        SelectionMenuBringToFront = MenuItem("pin", "selection.menu.bring_to_front", out SelectionMenuBringToFrontLabel);
        SelectionMenuColor = MenuItem("pen", "selection.menu.color", out SelectionMenuColorLabel);
        SelectionMenuFont = MenuItem("text", "selection.menu.edit", out SelectionMenuFontLabel);
        SelectionMenuCopy = MenuItem("document", "selection.menu.copy", out SelectionMenuCopyLabel);
        SelectionMenuDelete = MenuItem("delete", "selection.menu.delete", out SelectionMenuDeleteLabel);
        SelectionActionMenu = FlyoutRoot(Row(SelectionMenuBringToFront, SelectionMenuColor, SelectionMenuFont, SelectionMenuCopy, SelectionMenuDelete));
        SelectionActionMenu.Padding = new Thickness(4);
        SelectionActionMenu.Visibility = Visibility.Collapsed;

        var swatches = new UniformGrid { Columns = 6 };
        var buttons = new Button[PaletteColors.Length];
        var checks = new Ellipse[PaletteColors.Length];
        for (int i = 0; i < PaletteColors.Length; i++)
            swatches.Children.Add(buttons[i] = Swatch(PaletteColors[i].Color, out checks[i]));
        (SelColorWhite, SelColorRed, SelColorBlack, SelColorOrange, SelColorYellow, SelColorDarkBlue) = (buttons[0], buttons[1], buttons[2], buttons[3], buttons[4], buttons[5]);
        (SelColorBlue, SelColorDarkGreen, SelColorLightGreen, SelColorPink, SelColorTeal, SelColorGray) = (buttons[6], buttons[7], buttons[8], buttons[9], buttons[10], buttons[11]);
        (SelCheckWhite, SelCheckRed, SelCheckBlack, SelCheckOrange, SelCheckYellow, SelCheckDarkBlue) = (checks[0], checks[1], checks[2], checks[3], checks[4], checks[5]);
        (SelCheckBlue, SelCheckDarkGreen, SelCheckLightGreen, SelCheckPink, SelCheckTeal, SelCheckGray) = (checks[6], checks[7], checks[8], checks[9], checks[10], checks[11]);
        SelectionColorPanel = FlyoutRoot(swatches);
        SelectionColorPanel.Visibility = Visibility.Collapsed;

        foreach (UIElement e in new UIElement[]
                 {
                     SelectionLassoPolyline, SelectionBoundsRect, SelectionBoundsRotatedPolyline, SelectionRotateStem,
                     SelectionHandleTL, SelectionHandleTR, SelectionHandleBL, SelectionHandleBR, SelectionHandleRotate,
                     SelectionActionMenu, SelectionColorPanel,
                 })
            SelectionOverlayCanvas.Children.Add(e);
    }

    /// <summary>
    /// A colour swatch: its Background is the colour, and its content is a canvas whose first
    /// child is the ring shown on the chosen swatch.
    /// </summary>
    static Button Swatch(Color color, out Ellipse check)
    {
        check = new Ellipse
        {
            Width = 30,
            Height = 30,
            Stroke = SelectionBlue,
            StrokeThickness = 3,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        return new Button
        {
            Width = 30,
            Height = 30,
            Margin = new Thickness(3),
            Background = new SolidColorBrush(color),
            BorderBrush = ChromeRim,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Focusable = false,
            Padding = new Thickness(0),
            Content = new Canvas { Width = 30, Height = 30, Children = { check } },
        };
    }

    private void BuildWindowChrome()
    {
        StatusBadgeBg = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20));
        StatusBadgeIcon = new FluentIcon { Icon = "pen", FontSize = 14, Foreground = Brushes.White, Margin = new Thickness(0, 0, 6, 0) };
        StatusBadgeText = new TextBlock { FontSize = 13, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        StatusBadgeBluetooth = new FluentIcon { Icon = "bluetooth", FontSize = 14, Foreground = Brushes.White, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        StatusBadgeSignal = new FluentIcon { Icon = "cellular_off", FontSize = 14, Foreground = Brushes.White, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        StatusBadge = new Border
        {
            Background = StatusBadgeBg,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = Row(StatusBadgeIcon, StatusBadgeText, StatusBadgeBluetooth, StatusBadgeSignal),
        };

        ShareQrCard = new CornerQrCard { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 96), Visibility = Visibility.Collapsed };
        UploadQrCard = new CornerQrCard { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 96), Visibility = Visibility.Collapsed };

        BottomToolbarGapHitGrid = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        // The side margins keep the bars clear of the bloom toggles at the two bottom corners.
        BottomToolbarHost = new BottomToolbarControl { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(64, 0, 64, 12) };

        (BloomToolbarToggleHost, BloomToolbarShadowChrome, BloomToolbarInnerClipBorder, BloomModeButton, BloomChevronPrimary) =
            BloomToggle(HorizontalAlignment.Left, "chevronDoubleLeft");
        (BloomToolbarToggleHostRight, BloomToolbarShadowChromeRight, BloomToolbarInnerClipBorderRight, BloomModeButtonRight, BloomChevronPrimaryRight) =
            BloomToggle(HorizontalAlignment.Right, "chevronDoubleRight");

        // The bloom toolbar draws its petals into BloomOverlayHost; the overlay control itself
        // holds no visuals of its own.
        BloomOverlayHost = new BloomOverlayCanvas();
        ToolbarBloomOverlayHost = new ToolbarBloomOverlay { Visibility = Visibility.Collapsed };
        PenFlyoutOverlay = new ToolFlyoutOverlayCanvas();
        // Above the bar, whose ZIndex is 50, or 52 while bloomed; the flyouts above the petals.
        Panel.SetZIndex(BloomOverlayHost, 53);
        Panel.SetZIndex(PenFlyoutOverlay, 54);
        CurtainRevealOverlay = new Curtain.CurtainRevealOverlay();

        foreach (UIElement e in new UIElement[]
                 {
                     StatusBadge, ShareQrCard, UploadQrCard, BottomToolbarGapHitGrid, BottomToolbarHost,
                     BloomToolbarToggleHost, BloomToolbarToggleHostRight, BloomOverlayHost, ToolbarBloomOverlayHost, PenFlyoutOverlay,
                 })
            RootGrid.Children.Add(e);
    }

    static (Border host, Border shadow, Border clip, Button button, FluentIcon chevron) BloomToggle(HorizontalAlignment side, string icon)
    {
        var chevron = new FluentIcon { Icon = icon, FontSize = 18, Foreground = ChromeText };
        var button = FlatButton(chevron, 44, 56);
        var clip = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = button };
        var shadow = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = ChromeFill,
            BorderBrush = ChromeRim,
            BorderThickness = new Thickness(1),
        };
        // As the bar's hosts: a Grid of the plate (shadow) and the inner clip border.
        var host = new Border
        {
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12, 0, 12, 12),
            Child = new Grid { Children = { shadow, clip } },
        };
        return (host, shadow, clip, button, chevron);
    }

    private void BuildMenuPopup()
    {
        Button Item(string key, out TextBlock text, string? chevronIcon, out FluentIcon? chevron)
        {
            text = ChromeLabel(key, 14);
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            grid.Children.Add(text);
            chevron = null;
            if (chevronIcon != null)
            {
                chevron = Glyph(chevronIcon, 12);
                chevron.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(chevron, 1);
                grid.Children.Add(chevron);
            }
            var button = FlatButton(grid);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(12, 8, 12, 8);
            button.MinWidth = 180;
            return button;
        }

        MenuPopupOpen = Item("menu.open", out MenuOpenItemText, null, out _);
        MenuPopupSave = Item("menu.save", out MenuSaveItemText, null, out _);
        MenuPopupAiSettings = Item("menu.ai_settings", out MenuAiSettingsItemText, "chevronRight", out var aiChevron);
        MenuAiSettingsChevron = aiChevron!;
        MenuPopupBoardCanvasSettings = Item("menu.board_canvas_settings", out MenuBoardCanvasSettingsItemText, "chevronRight", out var boardChevron);
        MenuBoardCanvasSettingsChevron = boardChevron!;
        MenuPopupSettings = Item("menu.software_settings", out MenuSettingsItemText, null, out _);
        MenuExitIcon = Glyph("dismiss", 14);
        MenuExitIcon.Margin = new Thickness(0, 0, 8, 0);
        MenuExitItemText = ChromeLabel("menu.exit", 14);
        MenuPopupExit = FlatButton(Row(MenuExitIcon, MenuExitItemText));
        MenuPopupExit.HorizontalContentAlignment = HorizontalAlignment.Left;
        MenuPopupExit.Padding = new Thickness(12, 8, 12, 8);

        MenuPopupMainColumnGrid = new Grid();
        var items = new StackPanel
        {
            Children = { MenuPopupOpen, MenuPopupSave, MenuPopupAiSettings, MenuPopupBoardCanvasSettings, MenuPopupSettings, MenuPopupExit },
        };
        MenuPopupMainColumnGrid.Children.Add(items);

        // The row's Tag names the setting that MenuBoardWhiteboardSettingRowHost_Click toggles.
        Button ToggleRow(string key, string tag, out TextBlock title, out ToggleButton toggle)
        {
            title = ChromeLabel(key, 14);
            toggle = new CheckBox { IsHitTestVisible = false, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(toggle, 1);
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
                Children = { title, toggle },
            };
            var button = FlatButton(grid);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(12, 8, 12, 8);
            button.Tag = tag;
            return button;
        }

        MenuBoardDualPenHost = ToggleRow("menu.dual_color_pen", "dual", out MenuBoardDualPenTitleText, out MenuBoardDualPenToggle);
        MenuBoardFingerPenHost = ToggleRow("menu.finger_pen_selection", "finger", out MenuBoardFingerPenTitleText, out MenuBoardFingerPenToggle);
        MenuBoardPressureHost = ToggleRow("menu.pressure_toggle", "pressure", out MenuBoardPressureTitleText, out MenuBoardPressureToggle);
        MenuBoardRotateEraserHost = ToggleRow("menu.rotate_eraser", "rotate", out MenuBoardRotateEraserTitleText, out MenuBoardRotateEraserToggle);
        MenuBoardDualPenThresholdBorder = Item("menu.dual_pen_threshold", out MenuBoardDualPenThresholdText, "chevronRight", out var thresholdChevron);
        MenuBoardDualPenThresholdChevron = thresholdChevron!;
        MenuBoardBgColorBorder = Item("menu.bg_color", out MenuBoardBgColorText, "chevronRight", out var bgChevron);
        MenuBoardBgColorChevron = bgChevron!;
        MenuBoardBgColorDot = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderBrush = ChromeRim,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (MenuBoardBgColorBorder.Content is Grid bgRow)
        {
            bgRow.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(MenuBoardBgColorChevron, 2);
            Grid.SetColumn(MenuBoardBgColorDot, 1);
            bgRow.Children.Add(MenuBoardBgColorDot);
        }
        MenuPopupBoardPickerHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Children =
                {
                    MenuBoardDualPenHost, MenuBoardFingerPenHost, MenuBoardPressureHost, MenuBoardRotateEraserHost,
                    MenuBoardDualPenThresholdBorder, MenuBoardBgColorBorder,
                },
            },
        };
        MenuPopupAiPickerHost = new StackPanel { Visibility = Visibility.Collapsed };
        MenuPopupSettingsRightBlockGrid = new Grid
        {
            Margin = new Thickness(8, 0, 0, 0),
            Children = { MenuPopupAiPickerHost, MenuPopupBoardPickerHost },
        };

        // The side pickers share the second column, which is closed (width 0) until one opens.
        MenuSettingsLanguageSubmenuColumn = new ColumnDefinition { Width = new GridLength(0) };
        MenuPopupTopRowGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, MenuSettingsLanguageSubmenuColumn },
        };
        Grid.SetColumn(MenuPopupSettingsRightBlockGrid, 1);
        MenuPopupTopRowGrid.Children.Add(MenuPopupMainColumnGrid);
        MenuPopupTopRowGrid.Children.Add(MenuPopupSettingsRightBlockGrid);
        MenuPopupRootBorder = FlyoutRing(FlyoutRoot(MenuPopupTopRowGrid));
    }

    private void BuildEraserClearPopup()
    {
        EraserSlideHintText = new TextBlock
        {
            Text = Localizer.GetString("eraser.slide_clear"),
            FontSize = 13,
            Foreground = Frozen(Color.FromRgb(0x5F, 0x63, 0x68)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        EraserSlideThumbIcon = new FluentIcon { Icon = "eraser", FontSize = 20, Foreground = Brushes.White };
        EraserSlideThumbTransform = new TranslateTransform();
        EraserSlideThumb = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = SelectionBlue,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = EraserSlideThumbTransform,
            Child = EraserSlideThumbIcon,
            Cursor = Cursors.Hand,
        };
        EraserSlideTrack = new Border
        {
            Width = 260,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = Frozen(Color.FromRgb(0xF0, 0xF2, 0xF5)),
            Padding = new Thickness(2),
            Child = new Grid { Children = { EraserSlideHintText, EraserSlideThumb } },
        };
        EraserSlideHost = new Button
        {
            Content = EraserSlideTrack,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Focusable = false,
        };
        EraserClearPopupChromeBorder = FlyoutRoot(EraserSlideHost);
        EraserClearPopupRootBorder = FlyoutRing(EraserClearPopupChromeBorder);
    }

    private void BuildPenPopup()
    {
        PenPopupPinIcon = Glyph("pin", 16);
        PenPopupPinIcon.RenderTransform = new RotateTransform(45, 10, 10);
        PenPopupPinButton = FlatButton(PenPopupPinIcon, 32, 32);
        PenPopupPinButton.HorizontalAlignment = HorizontalAlignment.Right;

        Button ToolButton(string icon, out Path path, int column)
        {
            path = IconPath(icon);
            var b = FlatButton(path, 48, 40);
            Grid.SetColumn(b, column);
            return b;
        }

        PenPopupLaserColumn = new ColumnDefinition();
        PenPopupInkToolGrid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), PenPopupLaserColumn } };
        PenPopupPenModeButton = ToolButton("pen", out PenPopupPenModeIcon, 0);
        PenPopupHighlighterButton = ToolButton("highlighter", out PenPopupHighlighterIcon, 1);
        PenPopupLaserButton = ToolButton("laser", out PenPopupLaserIcon, 2);
        PenPopupInkToolGrid.Children.Add(PenPopupPenModeButton);
        PenPopupInkToolGrid.Children.Add(PenPopupHighlighterButton);
        PenPopupInkToolGrid.Children.Add(PenPopupLaserButton);
        PenPopupInkToolRow = new Border { HorizontalAlignment = HorizontalAlignment.Left, Child = PenPopupInkToolGrid };
        // The rail holds the drag handle, and the handle the tool tabs and the pin, which its drag
        // leaves to them (IsPenPopupDragExcludedSource); UpdatePenPopupTabRailClip cuts the chosen tab
        // out of the rail's fill.
        PenPopupDragHandle = new Grid { Background = Brushes.Transparent, Cursor = Cursors.SizeAll, Children = { PenPopupInkToolRow, PenPopupPinButton } };
        PenPopupTabRail = new Border { Background = DarkChromeRail, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 6), Child = PenPopupDragHandle };

        // Left column: the two dual-pen slots and the finger tool.
        PenPopupDualPenIcon0 = Glyph("pen", 18);
        PenPopupDualPenIcon1 = Glyph("pen", 18);
        PenPopupFingerToolIcon = Glyph("hand", 18);
        PenPopupDualPenButton0 = FlatButton(PenPopupDualPenIcon0, 40, 40);
        PenPopupDualPenButton1 = FlatButton(PenPopupDualPenIcon1, 40, 40);
        PenPopupFingerToolButton = FlatButton(PenPopupFingerToolIcon, 40, 40);
        // PenPopupDualPenSlot_Click reads the slot from the Tag.
        (PenPopupDualPenButton0.Tag, PenPopupDualPenButton1.Tag) = ("0", "1");
        Grid.SetRow(PenPopupDualPenButton1, 1);
        Grid.SetRow(PenPopupFingerToolButton, 2);
        PenPopupDualPenPanel = new Grid
        {
            RowDefinitions = { new RowDefinition(), new RowDefinition(), new RowDefinition() },
            Children = { PenPopupDualPenButton0, PenPopupDualPenButton1, PenPopupFingerToolButton },
        };

        // Middle column: the three widths (their Tag is the width) and the lone finger tool.
        Button WidthButton(string tag, out Path curve)
        {
            curve = new Path
            {
                Data = Geometry.Parse("M4,16 C10,4 16,26 24,10"),
                Stroke = ChromeText,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 28,
                Height = 24,
            };
            return new Button
            {
                Tag = tag,
                Content = curve,
                Width = 44,
                Height = 36,
                Margin = new Thickness(2),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Focusable = false,
            };
        }

        PenThickness2 = WidthButton("2", out PenThickness2Curve);
        PenThickness4 = WidthButton("4", out PenThickness4Curve);
        PenThickness6 = WidthButton("6", out PenThickness6Curve);
        PenPopupThicknessStack = new StackPanel { Children = { PenThickness2, PenThickness4, PenThickness6 } };
        PenPopupFingerToolIconSolo = Glyph("hand", 18);
        PenPopupFingerToolButtonSolo = FlatButton(PenPopupFingerToolIconSolo, 40, 40);
        PenPopupFingerToolButtonSolo.Visibility = Visibility.Collapsed;
        PenPopupFingerToolButtonSolo.VerticalAlignment = VerticalAlignment.Bottom;
        PenPopupThicknessFingerColumn = new Grid { Margin = new Thickness(4, 0, 4, 0), Children = { PenPopupThicknessStack, PenPopupFingerToolButtonSolo } };

        // Right column: the palette, or the finger actions while the finger tool is picked.
        var swatches = new Button[PaletteColors.Length];
        var checks = new Ellipse[PaletteColors.Length];
        PenPopupColorGrid = new Grid();
        for (int r = 0; r < 4; r++)
            PenPopupColorGrid.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < 3; c++)
            PenPopupColorGrid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < PaletteColors.Length; i++)
        {
            swatches[i] = Swatch(PaletteColors[i].Color, out checks[i]);
            swatches[i].BorderBrush = DarkChromeRim;
            Grid.SetRow(swatches[i], i / 3);
            Grid.SetColumn(swatches[i], i % 3);
            PenPopupColorGrid.Children.Add(swatches[i]);
        }
        (PenColorWhite, PenColorRed, PenColorBlack, PenColorOrange, PenColorYellow, PenColorDarkBlue) = (swatches[0], swatches[1], swatches[2], swatches[3], swatches[4], swatches[5]);
        (PenColorBlue, PenColorDarkGreen, PenColorLightGreen, PenColorPink, PenColorTeal, PenColorGray) = (swatches[6], swatches[7], swatches[8], swatches[9], swatches[10], swatches[11]);
        (PenCheckWhite, PenCheckRed, PenCheckBlack, PenCheckOrange, PenCheckYellow, PenCheckDarkBlue) = (checks[0], checks[1], checks[2], checks[3], checks[4], checks[5]);
        (PenCheckBlue, PenCheckDarkGreen, PenCheckLightGreen, PenCheckPink, PenCheckTeal, PenCheckGray) = (checks[6], checks[7], checks[8], checks[9], checks[10], checks[11]);

        Button FingerAction(string icon, string key, out Border card, out FluentIcon glyph, out TextBlock label)
        {
            glyph = Glyph(icon, 20);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            label = ChromeLabel(key, 12);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Frozen(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                Child = new StackPanel { Children = { glyph, label } },
            };
            var b = FlatButton(card);
            b.Padding = new Thickness(2);
            return b;
        }

        PenPopupFingerEraseButton = FingerAction("eraser", "pen.finger_erase", out PenPopupFingerEraseCard, out PenPopupFingerEraseIcon, out PenPopupFingerEraseLabel);
        PenPopupFingerSelectButton = FingerAction("select", "pen.finger_select", out PenPopupFingerSelectCard, out PenPopupFingerSelectIcon, out PenPopupFingerSelectLabel);
        PenPopupFingerPageButton = FingerAction("document", "pen.finger_page", out PenPopupFingerPageCard, out PenPopupFingerPageIcon, out PenPopupFingerPageLabel);
        Grid.SetRow(PenPopupFingerSelectButton, 1);
        Grid.SetRow(PenPopupFingerPageButton, 2);
        PenPopupFingerActionsPanel = new Grid
        {
            Visibility = Visibility.Collapsed,
            RowDefinitions = { new RowDefinition(), new RowDefinition(), new RowDefinition() },
            Children = { PenPopupFingerEraseButton, PenPopupFingerSelectButton, PenPopupFingerPageButton },
        };

        PenPopupDualPenColumn = new ColumnDefinition { Width = GridLength.Auto };
        var body = new Grid
        {
            ColumnDefinitions = { PenPopupDualPenColumn, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } },
        };
        Grid.SetColumn(PenPopupThicknessFingerColumn, 1);
        Grid.SetColumn(PenPopupColorGrid, 2);
        Grid.SetColumn(PenPopupFingerActionsPanel, 2);
        body.Children.Add(PenPopupDualPenPanel);
        body.Children.Add(PenPopupThicknessFingerColumn);
        body.Children.Add(PenPopupColorGrid);
        body.Children.Add(PenPopupFingerActionsPanel);

        PenPopupRootBorder = FlyoutRing(FlyoutRoot(new StackPanel { Children = { PenPopupTabRail, body } }, dark: true));
    }

    private void BuildMorePopup()
    {
        double tileWidth = TryFindResource("ToolbarMoreButtonWidth") is double w && w > 0 ? w : 76;

        Button Tile(string icon, string key, out FluentIcon glyph, out TextBlock label)
        {
            glyph = Glyph(icon, 22);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            label = ChromeLabel(key, 12);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            return FlatButton(new StackPanel { Children = { glyph, label } }, tileWidth, 64);
        }

        MorePopupShapeButton = Tile("shapes", "toolbar.shape", out MorePopupShapeIcon, out MorePopupShapeLabel);
        MorePopupRulerButton = Tile("ruler", "toolbar.ruler", out _, out MorePopupRulerLabel);
        MorePopupMagnifierButton = Tile("zoomIn", "toolbar.magnifier", out _, out MorePopupMagnifierLabel);
        MorePopupCurtainButton = Tile("curtain", "toolbar.curtain", out MorePopupCurtainIcon, out MorePopupCurtainLabel);
        MorePopupTimerButton = Tile("timer", "toolbar.timer", out _, out MorePopupTimerLabel);
        MorePopupTextButton = Tile("text", "toolbar.text", out _, out MorePopupTextLabel);
        MorePopupBoardInBoardButton = Tile("boardInBoard", "toolbar.board_in_board", out _, out MorePopupBoardInBoardLabel);
        MorePopupRecordScreenButton = Tile("record", "toolbar.record", out _, out MorePopupRecordLabel);
        MorePopupExperimentButton = Tile("ai", "toolbar.experiment", out _, out MorePopupExperimentLabel);
        MorePopupWrapPanel = new WrapPanel
        {
            Children =
            {
                MorePopupShapeButton, MorePopupRulerButton, MorePopupMagnifierButton, MorePopupCurtainButton,
                MorePopupTimerButton, MorePopupTextButton, MorePopupBoardInBoardButton, MorePopupRecordScreenButton,
                MorePopupExperimentButton,
            },
        };
        MorePopupInnerClipBorder = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = MorePopupWrapPanel };
        MorePopupRootBorder = FlyoutRing(FlyoutRoot(MorePopupInnerClipBorder));
    }

    private void BuildPickerPopups()
    {
        TimerFlyoutPanel = new Timing.TimerFlyoutPanel();
        // The timer panel brings its own ring (its 12 DIP outer margin) and white card.
        TimerPopupRootBorder = new Border { Child = TimerFlyoutPanel };

        (Grid handle, TextBlock title, Button pin, FluentIcon pinIcon) Header(string key)
        {
            var title = ChromeLabel(key, 14);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(4, 0, 40, 0);
            var pinIcon = Glyph("pin", 16);
            pinIcon.RenderTransform = new RotateTransform(45, 10, 10);
            title.Foreground = pinIcon.Foreground = DarkChromeText;
            var pin = FlatButton(pinIcon, 32, 32);
            pin.HorizontalAlignment = HorizontalAlignment.Right;
            var handle = new Grid { Height = 32, Background = Brushes.Transparent, Cursor = Cursors.SizeAll, Children = { title } };
            return (handle, title, pin, pinIcon);
        }

        (ShapePickerDragHandle, ShapePickerTitleLabel, ShapePickerPinButton, ShapePickerPinIcon) = Header("toolbar.shape");
        ShapePickerGrid = new UniformGrid { Columns = 4 };
        ShapePickerPopupRootBorder = FlyoutRing(FlyoutRoot(new StackPanel
        {
            Children = { new Grid { Children = { ShapePickerDragHandle, ShapePickerPinButton } }, ShapePickerGrid },
        }, dark: true));

        (RulerPickerDragHandle, RulerPickerTitleLabel, RulerPickerPinButton, RulerPickerPinIcon) = Header("toolbar.ruler");
        RulerPickerGrid = new WrapPanel { MaxWidth = 320 };
        RulerPickerPopupRootBorder = FlyoutRing(FlyoutRoot(new StackPanel
        {
            Children = { new Grid { Children = { RulerPickerDragHandle, RulerPickerPinButton } }, RulerPickerGrid },
        }, dark: true));

        PageThumbnailStack = new StackPanel();
        PagePreviewScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = PageThumbnailStack,
        };
        PagePreviewPanel = new Border { Child = PagePreviewScrollViewer };
        PagePreviewRootBorder = FlyoutRing(FlyoutRoot(PagePreviewPanel));
    }
}
