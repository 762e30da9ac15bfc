/*
 * Declares the window's handles to its canvas layers, selection chrome, status badge, toolbar and
 * popup panels as internal fields of the partial MainWindow class, plus one method that subscribes
 * handlers to their events. The fields have no initializer here, so AttachLayoutEventHandlers may
 * only run once every control it touches holds an instance. A null control throws
 * NullReferenceException at its += line and skips every subscription after it. The wiring is
 * grouped by popup: root borders get SizeChanged handlers and buttons get Click handlers, and
 * several handlers are shared among sibling buttons. Because += appends a delegate, calling the
 * method a second time makes each handler run twice per event.
 */
using CalmeFen.BoardInBoard;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WindowSize = System.Drawing.Size;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using CalmeFen.Curtain;
using CalmeFen.Ink;
using CalmeFen.Ruler;
using CalmeFen.Timing;
using Forms = System.Windows.Forms;
using System.Windows.Media.Animation;
using MediaImage = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CalmeFen;

public partial class MainWindow : Window
{
    // 画布与页面层
    internal Grid RootGrid;
    internal Grid MainInkCanvasHost;
    /// <summary>
    /// Typed through the MediaImage alias, which fixes this field to the WPF
    /// System.Windows.Controls.Image control and not to any other type named Image.
    /// </summary>
    internal MediaImage PageBackgroundImage;
    internal Canvas BoardGridCanvas;
    internal Canvas PageImageCanvas;
    internal Canvas PageTextCanvas;
    /// <summary>
    /// Only MainInkCanvas is typed as XsInkCanvas, while HidBackgroundInkCanvas below is a plain
    /// InkCanvas, so members specific to XsInkCanvas can be reached only through this field.
    /// </summary>
    internal XsInkCanvas MainInkCanvas;
    internal Canvas PageImageForegroundCanvas;
    internal Canvas PageTextForegroundCanvas;
    internal InkCanvas HidBackgroundInkCanvas;
    internal Canvas HidDividerOverlay;

    // 选择框与选择浮动菜单
    internal SelectionOverlayCanvas SelectionOverlayCanvas;
    /// <summary>
    /// The selection outline has three forms: a lasso polyline, an axis-aligned Rectangle and a
    /// second polyline. A Rectangle shape can only tilt through a transform, but a polyline's
    /// points can trace any quadrilateral, so the rotated outline is held as a polyline.
    /// </summary>
    internal Polyline SelectionLassoPolyline;
    internal Rectangle SelectionBoundsRect;
    internal Polyline SelectionBoundsRotatedPolyline;
    /// <summary>
    /// The four corner handles are Ellipses named by corner: top-left, top-right, bottom-left and
    /// bottom-right. The rotate handle is a Border joined by a separate Line stem.
    /// </summary>
    internal Ellipse SelectionHandleTL;
    internal Ellipse SelectionHandleTR;
    internal Ellipse SelectionHandleBL;
    internal Ellipse SelectionHandleBR;
    internal Line SelectionRotateStem;
    internal Border SelectionHandleRotate;
    internal Border SelectionActionMenu;
    /// <summary>
    /// Each action-menu Button has its inner TextBlock stored as its own field, so label text can
    /// be set without walking the button's content tree.
    /// </summary>
    internal Button SelectionMenuBringToFront;
    internal TextBlock SelectionMenuBringToFrontLabel;
    internal Button SelectionMenuColor;
    internal TextBlock SelectionMenuColorLabel;
    internal Button SelectionMenuFont;
    internal TextBlock SelectionMenuFontLabel;
    internal Button SelectionMenuCopy;
    internal TextBlock SelectionMenuCopyLabel;
    internal Button SelectionMenuDelete;
    internal TextBlock SelectionMenuDeleteLabel;
    internal Border SelectionColorPanel;
    /// <summary>
    /// There are twelve swatch Buttons, each declared next to an Ellipse with the same color
    /// suffix. Their suffixes and order match the twelve pen swatches starting at PenColorWhite.
    /// </summary>
    internal Button SelColorWhite;
    internal Ellipse SelCheckWhite;
    internal Button SelColorRed;
    internal Ellipse SelCheckRed;
    internal Button SelColorBlack;
    internal Ellipse SelCheckBlack;
    internal Button SelColorOrange;
    internal Ellipse SelCheckOrange;
    internal Button SelColorYellow;
    internal Ellipse SelCheckYellow;
    internal Button SelColorDarkBlue;
    internal Ellipse SelCheckDarkBlue;
    internal Button SelColorBlue;
    internal Ellipse SelCheckBlue;
    internal Button SelColorDarkGreen;
    internal Ellipse SelCheckDarkGreen;
    internal Button SelColorLightGreen;
    internal Ellipse SelCheckLightGreen;
    internal Button SelColorPink;
    internal Ellipse SelCheckPink;
    internal Button SelColorTeal;
    internal Ellipse SelCheckTeal;
    internal Button SelColorGray;
    internal Ellipse SelCheckGray;

    // 尺规、墨迹覆盖层与橡皮光标
    internal CalmeFen.Ruler.RulerOverlayCanvas RulerOverlayCanvas;
    internal Canvas InkOverlayCanvas;
    internal Ellipse EraserCursorEllipse;
    internal Rectangle EraserCursorRect;
    /// <summary>
    /// The RotateTransform is held as an object, so setting its Angle turns whatever element uses
    /// it without building a new transform.
    /// </summary>
    internal RotateTransform EraserCursorRectRotate;

    // 标题栏状态区
    internal Border StatusBadge;
    /// <summary>
    /// Because the badge background is held as a brush instance, changing its Color repaints every
    /// element that uses this same instance.
    /// </summary>
    internal SolidColorBrush StatusBadgeBg;
    internal FluentIcon StatusBadgeIcon;
    internal TextBlock StatusBadgeText;
    /// <summary>
    /// The Bluetooth and signal glyphs are separate FluentIcon fields next to the main badge icon,
    /// so each can be changed on its own.
    /// </summary>
    internal FluentIcon StatusBadgeBluetooth;
    internal FluentIcon StatusBadgeSignal;

    // 底部工具栏与展开按钮
    internal Grid BottomToolbarGapHitGrid;
    internal ToolbarBloomOverlay ToolbarBloomOverlayHost;
    internal BloomOverlayCanvas BloomOverlayHost;
    /// <summary>
    /// The left toggle stack (host, shadow chrome, inner clip border, mode button, chevron) has a
    /// twin for each part whose name ends in Right, starting at BloomToolbarToggleHostRight.
    /// </summary>
    internal Border BloomToolbarToggleHost;
    internal Border BloomToolbarShadowChrome;
    internal Border BloomToolbarInnerClipBorder;
    internal Button BloomModeButton;
    internal FluentIcon BloomChevronPrimary;
    internal Border BloomToolbarToggleHostRight;
    internal Border BloomToolbarShadowChromeRight;
    internal Border BloomToolbarInnerClipBorderRight;
    internal Button BloomModeButtonRight;
    internal FluentIcon BloomChevronPrimaryRight;
    internal BottomToolbarControl BottomToolbarHost;
    /// <summary>
    /// The share card and the upload card are two instances of the same CornerQrCard control type.
    /// </summary>
    internal CornerQrCard ShareQrCard;
    internal CornerQrCard UploadQrCard;
    internal CalmeFen.BoardInBoard.BoardInBoardOverlayCanvas BoardInBoardOverlayHost;
    internal ToolFlyoutOverlayCanvas PenFlyoutOverlay;
    internal CalmeFen.Curtain.CurtainRevealOverlay CurtainRevealOverlay;

    // 主菜单弹出层
    internal Border MenuPopupRootBorder;
    internal Grid MenuPopupTopRowGrid;
    internal Grid MenuPopupMainColumnGrid;
    internal Button MenuPopupOpen;
    internal TextBlock MenuOpenItemText;
    internal Button MenuPopupSave;
    internal TextBlock MenuSaveItemText;
    internal Button MenuPopupAiSettings;
    internal TextBlock MenuAiSettingsItemText;
    internal FluentIcon MenuAiSettingsChevron;
    internal Button MenuPopupBoardCanvasSettings;
    internal TextBlock MenuBoardCanvasSettingsItemText;
    internal FluentIcon MenuBoardCanvasSettingsChevron;
    internal Button MenuPopupSettings;
    internal TextBlock MenuSettingsItemText;
    internal Button MenuPopupExit;
    internal FluentIcon MenuExitIcon;
    internal TextBlock MenuExitItemText;
    internal Grid MenuPopupSettingsRightBlockGrid;
    /// <summary>
    /// Holding a ColumnDefinition lets code change its Width at runtime, which resizes or collapses
    /// that grid column.
    /// </summary>
    internal ColumnDefinition MenuSettingsLanguageSubmenuColumn;
    internal StackPanel MenuPopupAiPickerHost;
    internal Border MenuPopupBoardPickerHost;
    /// <summary>
    /// Each whiteboard setting row is a Button host with a title TextBlock and a ToggleButton. All
    /// four hosts share one Click handler in AttachLayoutEventHandlers.
    /// </summary>
    internal Button MenuBoardDualPenHost;
    internal TextBlock MenuBoardDualPenTitleText;
    /// <summary>
    /// ToggleButton is fully qualified because System.Windows.Controls.Primitives is not among the
    /// imported namespaces.
    /// </summary>
    internal System.Windows.Controls.Primitives.ToggleButton MenuBoardDualPenToggle;
    internal Button MenuBoardFingerPenHost;
    internal TextBlock MenuBoardFingerPenTitleText;
    internal System.Windows.Controls.Primitives.ToggleButton MenuBoardFingerPenToggle;
    internal Button MenuBoardPressureHost;
    internal TextBlock MenuBoardPressureTitleText;
    internal System.Windows.Controls.Primitives.ToggleButton MenuBoardPressureToggle;
    internal Button MenuBoardRotateEraserHost;
    internal TextBlock MenuBoardRotateEraserTitleText;
    internal System.Windows.Controls.Primitives.ToggleButton MenuBoardRotateEraserToggle;
    /// <summary>
    /// Although named Border, the threshold row and the background-color row are Buttons, since
    /// Click handlers are subscribed to them.
    /// </summary>
    internal Button MenuBoardDualPenThresholdBorder;
    internal TextBlock MenuBoardDualPenThresholdText;
    internal FluentIcon MenuBoardDualPenThresholdChevron;
    internal Button MenuBoardBgColorBorder;
    internal TextBlock MenuBoardBgColorText;
    internal Border MenuBoardBgColorDot;
    internal FluentIcon MenuBoardBgColorChevron;

    // 清屏滑块弹出层
    internal Border EraserClearPopupRootBorder;
    internal Border EraserClearPopupChromeBorder;
    internal Border EraserSlideTrack;
    internal TextBlock EraserSlideHintText;
    internal Button EraserSlideHost;
    internal Border EraserSlideThumb;
    /// <summary>
    /// Changing the X or Y of this TranslateTransform shifts whatever element it is assigned to,
    /// without changing layout.
    /// </summary>
    internal TranslateTransform EraserSlideThumbTransform;
    internal FluentIcon EraserSlideThumbIcon;

    // 画笔弹出层
    internal Border PenPopupRootBorder;
    internal Border PenPopupTabRail;
    internal Grid PenPopupDragHandle;
    internal Border PenPopupInkToolRow;
    internal Grid PenPopupInkToolGrid;
    internal ColumnDefinition PenPopupLaserColumn;
    internal Button PenPopupPenModeButton;
    /// <summary>
    /// System.Windows.Shapes.Path is written in full because the file aliases Path to
    /// System.IO.Path, which would otherwise clash with the imported Shapes namespace.
    /// </summary>
    internal System.Windows.Shapes.Path PenPopupPenModeIcon;
    internal Button PenPopupHighlighterButton;
    internal System.Windows.Shapes.Path PenPopupHighlighterIcon;
    internal Button PenPopupLaserButton;
    internal System.Windows.Shapes.Path PenPopupLaserIcon;
    internal Button PenPopupPinButton;
    internal FluentIcon PenPopupPinIcon;
    internal ColumnDefinition PenPopupDualPenColumn;
    internal Grid PenPopupDualPenPanel;
    internal Button PenPopupDualPenButton0;
    internal FluentIcon PenPopupDualPenIcon0;
    internal Button PenPopupDualPenButton1;
    internal FluentIcon PenPopupDualPenIcon1;
    internal Button PenPopupFingerToolButton;
    internal FluentIcon PenPopupFingerToolIcon;
    internal Grid PenPopupThicknessFingerColumn;
    internal StackPanel PenPopupThicknessStack;
    /// <summary>
    /// The three thickness Buttons are each paired with a shape Path curve, and all three use one
    /// shared Click handler.
    /// </summary>
    internal Button PenThickness2;
    internal System.Windows.Shapes.Path PenThickness2Curve;
    internal Button PenThickness4;
    internal System.Windows.Shapes.Path PenThickness4Curve;
    internal Button PenThickness6;
    internal System.Windows.Shapes.Path PenThickness6Curve;
    /// <summary>
    /// The Solo button is a second copy of the finger-tool button and is subscribed to the same
    /// PenPopupFingerToolButton_Click handler.
    /// </summary>
    internal Button PenPopupFingerToolButtonSolo;
    internal FluentIcon PenPopupFingerToolIconSolo;
    internal Grid PenPopupColorGrid;
    internal Button PenColorWhite;
    internal Ellipse PenCheckWhite;
    internal Button PenColorRed;
    internal Ellipse PenCheckRed;
    internal Button PenColorBlack;
    internal Ellipse PenCheckBlack;
    internal Button PenColorOrange;
    internal Ellipse PenCheckOrange;
    internal Button PenColorYellow;
    internal Ellipse PenCheckYellow;
    internal Button PenColorDarkBlue;
    internal Ellipse PenCheckDarkBlue;
    internal Button PenColorBlue;
    internal Ellipse PenCheckBlue;
    internal Button PenColorDarkGreen;
    internal Ellipse PenCheckDarkGreen;
    internal Button PenColorLightGreen;
    internal Ellipse PenCheckLightGreen;
    internal Button PenColorPink;
    internal Ellipse PenCheckPink;
    internal Button PenColorTeal;
    internal Ellipse PenCheckTeal;
    internal Button PenColorGray;
    internal Ellipse PenCheckGray;
    /// <summary>
    /// Each finger action is a Button holding a Border card, a FluentIcon and a TextBlock label,
    /// all three stored as fields.
    /// </summary>
    internal Grid PenPopupFingerActionsPanel;
    internal Button PenPopupFingerEraseButton;
    internal Border PenPopupFingerEraseCard;
    internal FluentIcon PenPopupFingerEraseIcon;
    internal TextBlock PenPopupFingerEraseLabel;
    internal Button PenPopupFingerSelectButton;
    internal Border PenPopupFingerSelectCard;
    internal FluentIcon PenPopupFingerSelectIcon;
    internal TextBlock PenPopupFingerSelectLabel;
    internal Button PenPopupFingerPageButton;
    internal Border PenPopupFingerPageCard;
    internal FluentIcon PenPopupFingerPageIcon;
    internal TextBlock PenPopupFingerPageLabel;

    // “更多”弹出层
    internal Border MorePopupRootBorder;
    internal Border MorePopupInnerClipBorder;
    internal WrapPanel MorePopupWrapPanel;
    internal Button MorePopupShapeButton;
    internal FluentIcon MorePopupShapeIcon;
    internal TextBlock MorePopupShapeLabel;
    internal Button MorePopupRulerButton;
    internal TextBlock MorePopupRulerLabel;
    internal Button MorePopupMagnifierButton;
    internal TextBlock MorePopupMagnifierLabel;
    internal Button MorePopupCurtainButton;
    internal FluentIcon MorePopupCurtainIcon;
    internal TextBlock MorePopupCurtainLabel;
    internal Button MorePopupTimerButton;
    internal TextBlock MorePopupTimerLabel;
    internal Button MorePopupTextButton;
    internal TextBlock MorePopupTextLabel;
    internal Button MorePopupBoardInBoardButton;
    internal TextBlock MorePopupBoardInBoardLabel;
    internal Button MorePopupRecordScreenButton;
    internal TextBlock MorePopupRecordLabel;
    internal Button MorePopupExperimentButton;
    internal TextBlock MorePopupExperimentLabel;

    // 计时器、图形与尺规选择弹出层
    internal Border TimerPopupRootBorder;
    internal CalmeFen.Timing.TimerFlyoutPanel TimerFlyoutPanel;
    internal Border ShapePickerPopupRootBorder;
    internal Grid ShapePickerDragHandle;
    internal TextBlock ShapePickerTitleLabel;
    internal Button ShapePickerPinButton;
    internal FluentIcon ShapePickerPinIcon;
    /// <summary>
    /// UniformGrid is fully qualified for the same reason as ToggleButton: its Primitives namespace
    /// is not imported.
    /// </summary>
    internal System.Windows.Controls.Primitives.UniformGrid ShapePickerGrid;
    internal Border RulerPickerPopupRootBorder;
    internal Grid RulerPickerDragHandle;
    internal TextBlock RulerPickerTitleLabel;
    internal Button RulerPickerPinButton;
    internal FluentIcon RulerPickerPinIcon;
    /// <summary>
    /// The ruler picker items sit in a WrapPanel, so they flow and wrap by available width rather
    /// than sitting in fixed cells like the shape picker's UniformGrid.
    /// </summary>
    internal WrapPanel RulerPickerGrid;

    // 页面预览
    internal Border PagePreviewRootBorder;
    internal Border PagePreviewPanel;
    internal ScrollViewer PagePreviewScrollViewer;
    internal StackPanel PageThumbnailStack;

    /// <summary>
    /// Subscribes layout-reactive SizeChanged handlers and Click handlers for the selection chrome
    /// and each popup. It dereferences every control it names, so all of them must be assigned
    /// first. It adds handlers without removing any, so it belongs in a path that runs once per
    /// window.
    /// </summary>
    private void AttachLayoutEventHandlers()
    {
        // SizeChanged fires after layout whenever the element's ActualWidth or ActualHeight
        // changes, so these handlers see the measured size rather than the declared one.
        SelectionActionMenu.SizeChanged += SelectionActionMenu_SizeChanged;
        SelectionColorPanel.SizeChanged += SelectionColorPanel_SizeChanged;

        MenuPopupRootBorder.SizeChanged += MenuPopupRootBorder_SizeChanged;
        MenuPopupOpen.Click += MenuPopupOpen_Click;
        MenuPopupSave.Click += MenuPopupSave_Click;
        MenuPopupAiSettings.Click += MenuPopupAiSettings_Click;
        MenuPopupBoardCanvasSettings.Click += MenuPopupBoardCanvasSettings_Click;
        MenuPopupSettings.Click += MenuPopupSoftwareSettings_Click;
        MenuPopupExit.Click += MenuPopupExit_Click;
        // All four setting rows share one handler, so anything that tells the rows apart has to
        // come from the sender argument.
        MenuBoardDualPenHost.Click += MenuBoardWhiteboardSettingRowHost_Click;
        MenuBoardFingerPenHost.Click += MenuBoardWhiteboardSettingRowHost_Click;
        MenuBoardPressureHost.Click += MenuBoardWhiteboardSettingRowHost_Click;
        MenuBoardRotateEraserHost.Click += MenuBoardWhiteboardSettingRowHost_Click;
        MenuBoardDualPenThresholdBorder.Click += MenuBoardDualPenThreshold_Click;
        MenuBoardBgColorBorder.Click += MenuBoardBgColorBorder_Click;

        // The clear popup gets a size handler on its root border, and its slide host gets a Click
        // handler; the thumb and its transform have no event wiring here.
        EraserClearPopupRootBorder.SizeChanged += EraserClearPopupRootBorder_SizeChanged;
        EraserSlideHost.Click += EraserSlideHost_Click;

        PenPopupRootBorder.SizeChanged += PenPopupRootBorder_SizeChanged;
        // The ink tool row has its own SizeChanged subscription besides the root border's, so a
        // change in the row's size triggers its handler even when the popup's overall size stays
        // the same.
        PenPopupInkToolRow.SizeChanged += PenPopupInkToolRow_SizeChanged;
        PenPopupPenModeButton.Click += PenPopupPenModeButton_Click;
        PenPopupHighlighterButton.Click += PenPopupHighlighterButton_Click;
        PenPopupLaserButton.Click += PenPopupLaserButton_Click;
        PenPopupPinButton.Click += PenPopupPinButton_Click;
        // Both dual-pen slot buttons go to one handler, which can tell slot 0 from slot 1 only
        // through the sender.
        PenPopupDualPenButton0.Click += PenPopupDualPenSlot_Click;
        PenPopupDualPenButton1.Click += PenPopupDualPenSlot_Click;
        PenPopupFingerToolButton.Click += PenPopupFingerToolButton_Click;
        // The three thickness buttons share one handler, just as the twelve color buttons below
        // share PenPopup_Color_Click, so the chosen value depends on which button raised Click.
        PenThickness2.Click += PenPopup_Thickness_Click;
        PenThickness4.Click += PenPopup_Thickness_Click;
        PenThickness6.Click += PenPopup_Thickness_Click;
        PenPopupFingerToolButtonSolo.Click += PenPopupFingerToolButton_Click;
        PenColorWhite.Click += PenPopup_Color_Click;
        PenColorRed.Click += PenPopup_Color_Click;
        PenColorBlack.Click += PenPopup_Color_Click;
        PenColorOrange.Click += PenPopup_Color_Click;
        PenColorYellow.Click += PenPopup_Color_Click;
        PenColorDarkBlue.Click += PenPopup_Color_Click;
        PenColorBlue.Click += PenPopup_Color_Click;
        PenColorDarkGreen.Click += PenPopup_Color_Click;
        PenColorLightGreen.Click += PenPopup_Color_Click;
        PenColorPink.Click += PenPopup_Color_Click;
        PenColorTeal.Click += PenPopup_Color_Click;
        PenColorGray.Click += PenPopup_Color_Click;
        PenPopupFingerEraseButton.Click += PenPopupFingerErase_Click;
        PenPopupFingerSelectButton.Click += PenPopupFingerSelect_Click;
        PenPopupFingerPageButton.Click += PenPopupFingerPage_Click;

        // Each of the nine More popup buttons gets its own handler, except the record-screen
        // button, which is wired to RecordScreenButton_Click.
        MorePopupRootBorder.SizeChanged += MorePopupRootBorder_SizeChanged;
        MorePopupShapeButton.Click += MorePopupShapeButton_Click;
        MorePopupRulerButton.Click += MorePopupRulerButton_Click;
        MorePopupMagnifierButton.Click += MorePopupMagnifierButton_Click;
        MorePopupCurtainButton.Click += MorePopupCurtainButton_Click;
        MorePopupTimerButton.Click += MorePopupTimerButton_Click;
        MorePopupTextButton.Click += MorePopupTextButton_Click;
        MorePopupBoardInBoardButton.Click += MorePopupBoardInBoardButton_Click;
        MorePopupRecordScreenButton.Click += RecordScreenButton_Click;
        MorePopupExperimentButton.Click += MorePopupExperimentButton_Click;

        // The timer, shape picker, ruler picker and page preview roots each get a SizeChanged
        // handler. Pin buttons are wired only for the shape and ruler pickers here, while the pen
        // popup's pin was wired in its own group above.
        TimerPopupRootBorder.SizeChanged += TimerPopupRootBorder_SizeChanged;
        ShapePickerPopupRootBorder.SizeChanged += ShapePickerPopupRootBorder_SizeChanged;
        ShapePickerPinButton.Click += ShapePickerPinButton_Click;
        RulerPickerPopupRootBorder.SizeChanged += RulerPickerPopupRootBorder_SizeChanged;
        RulerPickerPinButton.Click += RulerPickerPinButton_Click;
        PagePreviewRootBorder.SizeChanged += PagePreviewRootBorder_SizeChanged;
    }
}
