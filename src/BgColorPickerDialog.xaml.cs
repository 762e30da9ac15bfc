/*
 * Shows a modal picker for a board background color (ten preset swatches) and a grid pattern (five
 * preview cards). The constructor records the starting color and grid as both original and pending
 * values, then builds two swatch rows and a row of pattern cards. Each click updates the pending
 * value, fires the matching preview callback so the caller can show it live, and rebuilds the
 * panels so the checkmark moves and the pattern cards repaint on the new background. OK copies the
 * pending values into SelectedColor and SelectedGridType. Cancel replays the originals through the
 * callbacks so the caller can undo its preview. Separately, the mouse cursor is hidden while touch
 * input is in use and restored on real mouse input or when the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen;

public partial class BgColorPickerDialog : Window
{
    // ── Color presets ────────────────────────────────────────────────────────

    private static readonly string[] Presets =
    [
        "#FFC7EDCC",  // Sage
        "#FFFAF9DE",  // Cream
        "#FFDCE2F1",  // Cool gray
        "#FFE8E8E8",  // Light gray
        "#FFFFFFFF",  // White
        "#FF1B3A2D",  // Dark green
        "#FF2D5A3E",  // Forest
        "#FF1E2D45",  // Navy
        "#FF2D2D2D",  // Soot
        "#FF1F1B14",  // Ink
    ];

    // ── Grid presets ──────────────────────────────────────────────────────────

    private static readonly BoardGridType[] GridPresets =
    [
        BoardGridType.None,
        BoardGridType.Ruled,
        BoardGridType.Grid,
        BoardGridType.Diagonal,
        BoardGridType.Dot,
    ];

    // ── State ─────────────────────────────────────────────────────────────────

    private readonly Color _originalColor;
    /// <summary>
    /// Holds the color currently previewed; it is only published through SelectedColor when OK is
    /// clicked.
    /// </summary>
    private Color _pendingColor;

    /// <summary>
    /// The originals are kept only so Cancel can send them back through the preview callbacks.
    /// </summary>
    private readonly BoardGridType _originalGridType;
    private BoardGridType _pendingGridType;

    // ── Public result ─────────────────────────────────────────────────────────

    /// <summary>Set to the chosen color when the user clicks OK; null if cancelled.</summary>
    public Color? SelectedColor    { get; private set; }
    /// <summary>Set to the chosen grid type when the user clicks OK; null if cancelled.</summary>
    public BoardGridType? SelectedGridType { get; private set; }

    /// <summary>Fired whenever the user picks a preset swatch (for live preview).</summary>
    public Action<Color>?         PreviewColorChanged { get; set; }
    /// <summary>Fired whenever the user picks a grid type (for live preview).</summary>
    public Action<BoardGridType>? PreviewGridChanged  { get; set; }

    public BgColorPickerDialog(Color currentColor, BoardGridType currentGridType)
    {
        // Must run first: the named XAML elements used below are null until the component is
        // initialized.
        InitializeComponent();

        // Pending starts equal to the original, so clicking OK with no selection returns the
        // starting values unchanged.
        _originalColor    = currentColor;
        _pendingColor     = currentColor;
        _originalGridType = currentGridType;
        _pendingGridType  = currentGridType;

        TitleTextBlock.Text      = Localizer.GetString("dialog.bg_color_title");
        ColorSectionHeader.Text  = Localizer.GetString("dialog.bg_color_section");
        GridSectionHeader.Text   = Localizer.GetString("dialog.bg_grid_section");
        OkButton.Content         = Localizer.GetString("dialog.ok");
        CancelButton.Content     = Localizer.GetString("dialog.cancel");

        // BuildGridTypePanel paints its cards on _pendingColor, so the pending fields must be
        // assigned before these calls.
        BuildColorGrid(currentColor);
        BuildGridTypePanel(currentGridType);

        ClickGuard.AttachDialog(this, OkButton, CancelButton);
        // Mouse.OverrideCursor is application-wide, so a cursor hidden by touch here must be
        // cleared when the dialog closes or it would stay hidden elsewhere.
        Closed += BgColorPickerDialog_Closed;
        WireBgColorPickerCursorManagement();
        // Starts with no override, so a cursor hidden before the dialog opened becomes visible
        // again.
        UpdateBgColorPickerCursorFromCurrentPosition();
    }

    // ── Color grid ────────────────────────────────────────────────────────────

    private const double SwatchMargin  = 6.0;
    private const double SwatchWidth    = 104.0;
    private const double SwatchHeight   = 58.5;
    // grid preview card dimensions
    private const double CardW          = 104.0;
    /// <summary>
    /// CardW and CardH are also the coordinate space of BuildGridPreviewBrush; Stretch.Fill then
    /// scales that drawing to the card's rendered size.
    /// </summary>
    private const double CardH          = 58.5;

    /// <summary>
    /// Clears and recreates every swatch; it runs from the constructor and again on each swatch
    /// click, with the check drawn on the swatch whose color equals currentColor.
    /// </summary>
    private void BuildColorGrid(Color currentColor)
    {
        ColorGridRow1.Children.Clear();
        ColorGridRow2.Children.Clear();

        for (var i = 0; i < Presets.Length; i++)
        {
            var hex    = Presets[i];
            var color  = ParseHex(hex);
            // Weighted brightness with integer division: White gives 255 (true), Navy gives
            // (30*299+45*587+69*114)/1000 = 43 (false). True swatches get a 1px gray border and a
            // black check, false ones no border and a white check.
            var isDark = (color.R * 299 + color.G * 587 + color.B * 114) / 1000 > 128;
            // Exact ARGB comparison; a current color that matches no preset leaves every swatch
            // unchecked.
            var isCurrentColor = color == currentColor;

            var swatch = new Button
            {
                Width  = SwatchWidth,
                Height = SwatchHeight,
                Margin = new Thickness(SwatchMargin),
                Cursor = Cursors.Hand,
                Tag    = color,
            };

            // The template replaces the default button chrome, so the swatch is just a rounded
            // Border filled with the color, with a ContentPresenter centering the checkmark
            // content.
            var tpl = new ControlTemplate(typeof(Button));
            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            factory.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new SolidColorBrush(color));
            factory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,
                new CornerRadius(6));
            factory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
                isDark ? new Thickness(1) : new Thickness(0));
            factory.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)));
            var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            factory.AppendChild(contentPresenter);
            tpl.VisualTree = factory;
            swatch.Template = tpl;

            if (isCurrentColor)
            {
                swatch.Content = new FluentIcon
                {
                    Icon       = "check",
                    FontSize   = 18,
                    Foreground = new SolidColorBrush(isDark ? Colors.Black : Colors.White),
                };
            }

            // The color is read back from Tag. Both panels are rebuilt because the grid cards are
            // painted on _pendingColor; the rebuild also replaces this clicked button.
            swatch.Click += (_, _) =>
            {
                _pendingColor = (Color)swatch.Tag;
                PreviewColorChanged?.Invoke(_pendingColor);
                BuildColorGrid(_pendingColor);
                BuildGridTypePanel(_pendingGridType);
            };

            // The first five presets fill the top row and the remaining five the bottom row.
            if (i < 5) ColorGridRow1.Children.Add(swatch);
            else ColorGridRow2.Children.Add(swatch);
        }
    }

    // ── Grid type panel ───────────────────────────────────────────────────────

    private void BuildGridTypePanel(BoardGridType current)
    {
        GridTypePanel.Children.Clear();

        // Use the currently-selected background color for the preview.
        var modalBg   = _pendingColor;
        // Same brightness test as the swatches: when it is true, lines are 0x70-alpha black,
        // otherwise 0x60-alpha white. The checkmark color follows the same choice.
        var isDarkBg  = (modalBg.R * 299 + modalBg.G * 587 + modalBg.B * 114) / 1000 > 128;
        var modalLine = isDarkBg
            ? System.Windows.Media.Color.FromArgb(0x70, 0x00, 0x00, 0x00)
            : System.Windows.Media.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF);

        for (var i = 0; i < GridPresets.Length; i++)
        {
            var gtype  = GridPresets[i];
            var isCurr = gtype == current;

            var card = new Button
            {
                Width           = CardW,
                Height          = CardH,
                Margin          = new Thickness(SwatchMargin),
                Cursor          = Cursors.Hand,
                Tag             = gtype,
            };

            // Each card gets its own brush, drawn with the card's pattern over the pending
            // background.
            var previewBrush = BuildGridPreviewBrush(gtype, modalBg, modalLine);
            var cardTpl = new ControlTemplate(typeof(Button));
            var cardBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            cardBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, previewBrush);
            cardBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            cardBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            cardBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)));
            var cardContentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cardContentPresenter.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cardContentPresenter.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            cardBorder.AppendChild(cardContentPresenter);
            cardTpl.VisualTree = cardBorder;
            card.Template = cardTpl;

            if (isCurr)
            {
                // Checkmark overlay on top of the drawing
                card.Content = new FluentIcon
                {
                    Icon       = "check",
                    FontSize   = 16,
                    Foreground = new SolidColorBrush(
                        isDarkBg ? Colors.Black : Colors.White),
                };
            }

            // Only the grid panel is rebuilt, because a pattern choice does not change the color
            // swatches.
            card.Click += (_, _) =>
            {
                _pendingGridType = (BoardGridType)card.Tag;
                PreviewGridChanged?.Invoke(_pendingGridType);
                BuildGridTypePanel(_pendingGridType);
            };

            GridTypePanel.Children.Add(card);
        }
    }

    /// <summary>Builds a DrawingBrush that renders the <paramref name="gtype"/> pattern on a card-sized background.</summary>
    private static Brush BuildGridPreviewBrush(BoardGridType gtype,
                                               System.Windows.Media.Color bg,
                                               System.Windows.Media.Color lineColor)
    {
        var drawGroup = new DrawingGroup();
        // The drawing context must be closed, which the using block does, before drawGroup is
        // frozen below.
        using (var dc = drawGroup.Open())
        {
            // Fill background
            var bgBrush = new SolidColorBrush(bg);
            dc.DrawRectangle(bgBrush, null, new Rect(0, 0, CardW, CardH));

            if (gtype != BoardGridType.None)
            {
                const double rawCellSize = 20.0; // cell size
                const double lineWeightScale = 0.6; // line thickness

                // Offset the first line by half of the leftover space.
                double modalOffsetX = CardW % rawCellSize / 2.0;
                double modalOffsetY = CardH % rawCellSize / 2.0;
                // A zero remainder would put a line on the edge, so the first line moves one full
                // cell in instead.
                double startX = modalOffsetX > 0 ? modalOffsetX : rawCellSize;
                double startY = modalOffsetY > 0 ? modalOffsetY : rawCellSize;

                var pen = new Pen(new SolidColorBrush(lineColor), lineWeightScale);
                pen.Freeze();

                switch (gtype)
                {
                    // Ruled draws only the horizontal lines; Grid below adds the vertical ones at
                    // the same pitch.
                    case BoardGridType.Ruled:
                        for (var y = startY; y < CardH; y += rawCellSize)
                            dc.DrawLine(pen, new Point(0, y), new Point(CardW, y));
                        break;

                    case BoardGridType.Grid:
                        for (var y = startY; y < CardH; y += rawCellSize)
                            dc.DrawLine(pen, new Point(0, y), new Point(CardW, y));
                        for (var x = startX; x < CardW; x += rawCellSize)
                            dc.DrawLine(pen, new Point(x, 0), new Point(x, CardH));
                        break;

                    // A dot of radius 1.8 sits at each crossing point Grid would draw, using the
                    // line color as fill.
                    case BoardGridType.Dot:
                        var dotBrush = new SolidColorBrush(lineColor);
                        dotBrush.Freeze();
                        const double rDotScaled = 1.8;
                        for (var y = startY; y < CardH; y += rawCellSize)
                            for (var x = startX; x < CardW; x += rawCellSize)
                                dc.DrawEllipse(dotBrush, null, new Point(x, y), rDotScaled, rDotScaled);
                        break;

                    case BoardGridType.Diagonal:
                        // Draw diagonal lines in both directions at the cell pitch
                        for (var offset = -CardH; offset < CardW; offset += rawCellSize)
                        {
                            // SW—NE
                            var x1 = Math.Max(0, offset);
                            var y1 = x1 - offset;
                            var x2 = Math.Min(CardW, offset + CardH);
                            var y2 = x2 - offset;
                            if (x1 < x2) dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                            // NW—SE
                            var diagOffset = offset + CardH;
                            var dx1 = Math.Min(CardW, diagOffset);
                            var dy1 = diagOffset - dx1;
                            var dx2 = Math.Max(0, offset);
                            var dy2 = diagOffset - dx2;
                            if (dx2 < dx1) dc.DrawLine(pen, new Point(dx1, dy1), new Point(dx2, dy2));
                        }
                        break;
                }
            }
        }

        // Freezing makes the drawing immutable, so it can no longer be modified once handed to the
        // brush.
        drawGroup.Freeze();
        var br = new System.Windows.Media.DrawingBrush { Drawing = drawGroup };
        br.Stretch = Stretch.Fill;
        return br;
    }

    // ── Parse #AARRGGBB ──────────────────────────────────────────────────────

    private static Color ParseHex(string hex)
    {
        // Accepts text with or without '#', and six-digit input is treated as opaque. Shorter text
        // makes Substring throw, and non-hex digits make Convert.ToByte throw; only Presets are
        // passed in here.
        hex = hex.TrimStart('#');
        if (hex.Length == 6) hex = "FF" + hex;

        var a = System.Convert.ToByte(hex.Substring(0, 2), 16);
        var r = System.Convert.ToByte(hex.Substring(2, 2), 16);
        var g = System.Convert.ToByte(hex.Substring(4, 2), 16);
        var b = System.Convert.ToByte(hex.Substring(6, 2), 16);

        return Color.FromArgb(a, r, g, b);
    }

    // ── OK / Cancel ───────────────────────────────────────────────────────────

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The Selected properties stay null unless this runs, which is how callers tell OK from
        // Cancel.
        SelectedColor    = _pendingColor;
        SelectedGridType = _pendingGridType;
        DialogResult     = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Replays the starting values so the caller can undo any live preview; the Selected
        // properties remain null.
        PreviewColorChanged?.Invoke(_originalColor);
        PreviewGridChanged?.Invoke(_originalGridType);
        DialogResult = false;
        Close();
    }

    // ── Cursor: hidden for touch, shown for mouse ────────────────────────────

    private bool _bgColorPickerCursorHookRegistered;

    private void WireBgColorPickerCursorManagement()
    {
        // Guards against registering the handlers twice, which would make each of them run twice
        // per event.
        if (_bgColorPickerCursorHookRegistered)
            return;
        _bgColorPickerCursorHookRegistered = true;

        // handledEventsToo lets these handlers run even when the buttons mark the events as
        // handled.
        AddHandler(
            Stylus.PreviewStylusDownEvent,
            new StylusDownEventHandler(BgColorPicker_PreviewStylus_HideCursorForTouch),
            handledEventsToo: true);
        AddHandler(
            Stylus.PreviewStylusMoveEvent,
            new StylusEventHandler(BgColorPicker_PreviewStylus_HideCursorForTouch),
            handledEventsToo: true);

        AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(BgColorPicker_PostMouseMove_ShowCursor), handledEventsToo: true);
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(BgColorPicker_PostMouseDown_ShowCursor), handledEventsToo: true);
    }

    private static void BgColorPicker_PreviewStylus_HideCursorForTouch(
        object sender, StylusEventArgs e)
    {
        var tabletDevice = e.StylusDevice;
        // Only touch digitizers hide the cursor; pen input and events without a tablet device
        // return early.
        if (tabletDevice?.TabletDevice?.Type != TabletDeviceType.Touch)
            return;
        Mouse.OverrideCursor = Cursors.None;
    }

    private void BgColorPicker_PostMouseMove_ShowCursor(object sender, MouseEventArgs e)
    {
        // Mouse events promoted from stylus or touch carry a StylusDevice and are skipped, so
        // touch input does not bring the cursor back.
        if (e.StylusDevice != null)
            return;
        UpdateBgColorPickerCursorFromCurrentPosition();
    }

    private void BgColorPicker_PostMouseDown_ShowCursor(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null)
            return;
        UpdateBgColorPickerCursorFromCurrentPosition();
    }

    private static void UpdateBgColorPickerCursorFromCurrentPosition()
    {
        // Clearing the override lets each element's own cursor, such as Hand on the swatches,
        // apply again.
        Mouse.OverrideCursor = null;
    }

    private void BgColorPickerDialog_Closed(object? sender, EventArgs e)
    {
        Mouse.OverrideCursor = null;
    }
}
