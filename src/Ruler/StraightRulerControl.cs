/*
 * Draws an on-screen straight ruler inside a Canvas and lets the user move, rotate and stretch it
 * with stylus, touch or mouse. Size, position, angle, scale and unit come from a
 * StraightRulerModel. RefreshLayout, which runs on the model's Changed event, lays out the body,
 * the two move bands, the tick canvas, the labels, the unit button and the square handles from
 * that model. A press on a move band or on a drag-tagged handle calls TryBeginDrag, which records
 * the model's centre, angle and length and converts pointer positions to ink coordinates through
 * the supplied delegate. Preview move events then feed ContinueDrag, which rewrites the model and
 * calls NotifyChanged. Up events, lost-capture events or NotifyContactEnded call EndDrag, which
 * releases every capture and untracks the contact in the constraint service; only one drag can be
 * active at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ruler
{
    /// <summary>
    /// 软件直尺控件：使用 Canvas 绝对坐标布局。
    /// </summary>
    public sealed class StraightRulerControl : Canvas
    {
        // ---------------- 视觉常量 ----------------
        // 刻度带占账面高度的比例
        private const double ScaleBandRatio = 0.4;
        /// <summary>
        /// Tag put on buttons that start a drag (the rotate and stretch handles), so that
        /// IsDragHandleTag can tell them apart from click-only handles.
        /// </summary>
        internal const string DragHandleTag = "RulerDragHandle";

        private readonly StraightRulerModel _model;
        private readonly RulerConstraintService _constraintService;
        /// <summary>
        /// Maps a point in the parent overlay's coordinates to ink coordinates; LocalToInk is the
        /// only caller.
        /// </summary>
        private readonly Func<Point, Point> _overlayToInk;

        private readonly Border _bodyBorder;
        /// <summary>
        /// Transparent move target over the scale band. It starts 10*scale below the top edge, so
        /// the topmost strip of the body does not start a move.
        /// </summary>
        private readonly Border _scaleMoveBand;
        /// <summary>
        /// Transparent move target that covers the whole body below the scale band.
        /// </summary>
        private readonly Border _moveBand;
        private readonly Line _scaleDivider;
        private readonly Canvas _tickCanvas;
        private readonly TextBlock _angleLabel;
        private readonly TextBlock _measureLabel;
        private readonly Button _unitButton;

        /// <summary>
        /// Edge from which a handle's horizontal inset is measured in RefreshLayout.
        /// </summary>
        private enum HandleAnchor
        {
            Left,
            Right,
        }
        /// <summary>
        /// Handle style cache. _cachedHandleStyleCorner holds the corner radius the cached style
        /// was built for; -1 means nothing is cached yet.
        /// </summary>
        private Style? _cachedHandleStyle;
        private double _cachedHandleStyleCorner = -1;
        /// <summary>
        /// Per-handle layout data. insetDip is the horizontal distance of the handle centre from
        /// its anchor edge before scaling, relY is the vertical centre as a fraction of body
        /// height, and fontRatio is the icon font size as a fraction of the handle size.
        /// </summary>
        private readonly List<(Button button, double insetDip, double relY, double fontRatio, HandleAnchor anchor)> _handles = new();

        private enum DragMode
        {
            None,
            Move,
            Rotate,
            ResizeLength,
        }

        /// <summary>
        /// None means idle. TryBeginDrag refuses to start while this is anything else, which keeps
        /// drags exclusive.
        /// </summary>
        private DragMode _dragMode = DragMode.None;
        /// <summary>
        /// Environment.TickCount64 value of the last throttled tick rebuild during a length drag;
        /// RebuildTicksIfNeeded keeps rebuilds at least 32 ms apart.
        /// </summary>
        private long _lastTickRebuildMs;
        /// <summary>
        /// Snapshots taken when a drag starts. ContinueDrag always measures from these rather than
        /// from the previous move, so rounding does not pile up over a long drag.
        /// </summary>
        private Point _dragStartInk;
        private double _dragStartAngle;
        private double _dragStartLength;
        private Point _dragStartCenter;
        /// <summary>
        /// Ink position of the ruler's left end when a rotate or resize starts; both modes
        /// recompute the centre so this point stays fixed.
        /// </summary>
        private Point _dragPivotInk;
        /// <summary>
        /// Id of the contact that began the drag. Mouse presses pass 0, and a stylus press with no
        /// device also falls back to 0.
        /// </summary>
        private int _activeContactId;
        private TouchDevice? _captureTouch;
        private StylusDevice? _captureStylus;
        /// <summary>
        /// Last measured stroke length, kept in DIPs so a unit switch can express it again without
        /// another measurement.
        /// </summary>
        private double _lastMeasureLengthDip;
        private bool _hasMeasureLength;

        internal static bool IsDragHandleTag(object? tag) => Equals(tag, DragHandleTag);
        /// <summary>
        /// Latest tick geometry seen during a length drag, or -1 when nothing is pending. EndDrag
        /// uses it for one final full rebuild, because the throttle may have skipped the last
        /// frame.
        /// </summary>
        private double _pendingTickWidth = -1;
        private double _pendingTickScaleBandH = -1;

        /// <summary>
        /// Builds every child, wires input and subscriptions, then lays out once. The order of
        /// Children.Add sets the initial stacking, and RefreshLayout later overrides it with
        /// explicit ZIndex values.
        /// </summary>
        public StraightRulerControl(
            StraightRulerModel model,
            RulerConstraintService constraintService,
            Func<Point, Point> overlayToInk)
        {
            _model = model;
            _constraintService = constraintService;
            _overlayToInk = overlayToInk;

            _bodyBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 232, 232, 232)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(153, 136, 136, 136)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false
            };

            _scaleDivider = new Line
            {
                Stroke = new SolidColorBrush(Color.FromArgb(102, 102, 102, 102)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };

            _tickCanvas = new Canvas
            {
                IsHitTestVisible = false,
                ClipToBounds = true,
            };

            _angleLabel = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33)),
                Visibility = Visibility.Visible,
                IsHitTestVisible = false
            };

            _measureLabel = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };

            _unitButton = new Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(0),
                Content = new TextBlock
                {
                    Text = "cm",
                    FontWeight = FontWeights.Normal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                    IsHitTestVisible = false
                }
            };
            // The unit button only toggles cm/mm; it is never wired as a drag source.
            _unitButton.Click += OnUnitButtonClick;

            _scaleMoveBand = new Border
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            // Both bands start Move drags; WireDragEndHandlers below lets a release over either
            // band end any active drag.
            WireMoveBand(_scaleMoveBand);

            _moveBand = new Border
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            WireMoveBand(_moveBand);

            WireDragEndHandlers(_scaleMoveBand);
            WireDragEndHandlers(_moveBand);

            // The body and its divider go in before the bands so that the transparent bands sit
            // above them for hit testing; the body and divider are not hit-test visible anyway.
            Children.Add(_bodyBorder);
            Children.Add(_scaleDivider);
            Children.Add(_scaleMoveBand);
            Children.Add(_moveBand);

            // 正方形手柄：关闭 → 缩放 → 旋转 → 拉伸
            const double closeSize = 40;
            const double zoomSize = 78;
            const double rotateSize = 78;
            // Close and zoom are click handles on the left. Rotate gets no click handler, so
            // AddGlyphHandle wires it as a Rotate drag handle on the right. All handles centre at
            // 72% of body height.
            AddGlyphHandle("dismiss", closeSize, 0.72, OnCloseClick, 0.52, HandleAnchor.Left);
            AddGlyphHandle("zoomIn", zoomSize, 0.72, OnZoomClick, 0.56, HandleAnchor.Left);
            AddGlyphHandle(
                "rotateClockwise", rotateSize, 0.72, null, 0.52,
                HandleAnchor.Right, DragMode.Rotate);
            AddStretchHandle(40, 0.72, 0.44, HandleAnchor.Right);

            Children.Add(_tickCanvas);
            Children.Add(_angleLabel);
            Children.Add(_measureLabel);
            Children.Add(_unitButton);

            // The constraint service reports measured stroke lengths for all rulers;
            // OnStrokeMeasureChanged filters by this model's Id.
            _constraintService.StrokeMeasureChanged += OnStrokeMeasureChanged;
            _model.Changed += RefreshLayout;
            // Registered with handledEventsToo set to true, so a drag still ends when touch
            // capture is lost even if another handler marked the event handled.
            AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouchCapture), true);

            // Initial layout so the control has its size, position and ticks before the first
            // model change.
            RefreshLayout();
        }

        public StraightRulerModel Model => _model;

        public event Action<StraightRulerModel>? CloseRequested;

        /// <summary>
        /// Ends any drag first, so captures are released and the contact is untracked while the
        /// service subscription still exists, then removes both event subscriptions.
        /// </summary>
        public void Detach()
        {
            EndActiveDrag();
            _constraintService.StrokeMeasureChanged -= OnStrokeMeasureChanged;
            _model.Changed -= RefreshLayout;
        }

        /// <summary>
        /// Entry point for code that sees a contact lift outside this control's own events; the
        /// drag ends only when ShouldEndDragForContactId matches the id.
        /// </summary>
        internal void NotifyContactEnded(int contactId)
        {
            if (ShouldEndDragForContactId(contactId))
                EndDrag();
        }

        /// <summary>
        /// Maps an external gesture to a drag mode. Any unrecognised gesture returns false without
        /// touching drag state. Device capture is a separate step through CaptureManipContact.
        /// </summary>
        internal bool TryBeginManipFromLocal(RulerManipGesture gesture, Point localOnControl, int contactId)
        {
            var mode = gesture switch
            {
                RulerManipGesture.Move => DragMode.Move,
                RulerManipGesture.Rotate => DragMode.Rotate,
                RulerManipGesture.ResizeLength => DragMode.ResizeLength,
                _ => DragMode.None
            };
            if (mode == DragMode.None)
            {
                return false;
            }
            return TryBeginDrag(mode, localOnControl, contactId);
        }

        /// <summary>
        /// Each capture failure is swallowed. The field is assigned only if Capture did not throw,
        /// and passing null for a device stores null and clears any previous device.
        /// </summary>
        internal void CaptureManipContact(StylusDevice? stylus, TouchDevice? touch)
        {
            try { stylus?.Capture(this); _captureStylus = stylus; } catch { }
            try { touch?.Capture(this); _captureTouch = touch; } catch { }
        }

        public void EndActiveDrag()
        {
            if (_dragMode != DragMode.None)
                EndDrag();
        }

        /// <summary>
        /// Decides whether a lifted contact belongs to the current drag. Id 0 is treated as
        /// mouse-like: it ends the drag only if the drag itself started with id 0 and no stylus or
        /// touch device is captured. Any other id matches the starting id or either captured
        /// device's id.
        /// </summary>
        private bool ShouldEndDragForContactId(int contactId)
        {
            if (_dragMode == DragMode.None)
            {
                return false;
            }

            if (contactId == 0)
            {
                return _activeContactId == 0 && _captureStylus == null && _captureTouch == null;
            }

            return contactId == _activeContactId
                   || contactId == _captureStylus?.Id
                   || contactId == _captureTouch?.Id;
        }

        private bool ShouldEndDragForStylus(StylusDevice? stylus)
            => stylus != null && ShouldEndDragForContactId(stylus.Id);

        private bool ShouldEndDragForTouch(TouchDevice? touch)
            => touch != null && ShouldEndDragForContactId(touch.Id);

        /// <summary>
        /// Mouse events promoted from a stylus carry a StylusDevice and are ignored, so a pen drag
        /// is not ended twice or by the wrong path; only drags started without a contact id and
        /// with no captured device end here.
        /// </summary>
        private bool ShouldEndDragForMouse(MouseEventArgs e)
        {
            if (_dragMode == DragMode.None || e.StylusDevice != null)
            {
                return false;
            }

            return _activeContactId == 0 && _captureStylus == null && _captureTouch == null;
        }

        /// <summary>
        /// Turns the reported length into DIPs at the current unit and scale. For example, 2.5 cm
        /// at scale 1.5 gives 2.5 × 37.795 × 1.5 ≈ 141.7 DIP.
        /// </summary>
        private void OnStrokeMeasureChanged(Guid rulerId, double lengthUnits)
        {
            if (rulerId != _model.Id)
                return;

            _lastMeasureLengthDip = lengthUnits * GetDipPerUnit(_model.Unit, _model.Scale);
            _hasMeasureLength = true;
            _measureLabel.Visibility = Visibility.Visible;
            UpdateMeasureLabelText();
            LayoutMeasureLabel();
        }

        /// <summary>
        /// 37.795… DIPs per centimetre follows from 96 DIPs per inch divided by 2.54; a millimetre
        /// is a tenth of that. Both are multiplied by the ruler's zoom scale.
        /// </summary>
        private static double GetDipPerUnit(RulerUnit unit, double scale) =>
            (unit == RulerUnit.Cm ? 37.7952755906 : 3.77952755906) * scale;

        /// <summary>
        /// Converts the stored DIP length back into the current unit and formats it with at most
        /// one decimal. For example, 141.7 DIP at scale 1.5 after switching to mm gives 141.7 /
        /// (3.7795 × 1.5) ≈ 25, shown as "25 mm".
        /// </summary>
        private void UpdateMeasureLabelText()
        {
            if (!_hasMeasureLength) return;
            var value = _lastMeasureLengthDip / GetDipPerUnit(_model.Unit, _model.Scale);
            _measureLabel.Text = $"{value:0.#} {GetUnitButtonText(_model.Unit)}";
        }

        private void HideMeasureLabel()
        {
            _hasMeasureLength = false;
            _measureLabel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Places the measurement label just right of the unit button: the button's left edge (78s
        /// + 15s + 6s when the handle size is 30s), plus the button's width, plus a 14s gap. It
        /// reads _unitButton.Width, so it depends on RefreshLayout having sized the button.
        /// </summary>
        private void LayoutMeasureLabel()
        {
            double s = _model.Scale;
            double h = _model.DisplayBodyHeightDip;
            double handleSize = 30 * s;
            double zoomSize = 78 * s;
            double left = zoomSize + handleSize / 2 + 6 * s;
            double rowTop = GetStatusRowTop(h, handleSize);
            left += _unitButton.Width + 14 * s;
            LayoutLabelInStatusRow(_measureLabel, left, rowTop, handleSize, 16 * s, FontWeights.SemiBold);
        }

        /// <summary>
        /// Right-aligns the angle label so it ends 14s before a point 108s from the right edge,
        /// which is left of the rotate handle. The label must be measured before DesiredSize.Width
        /// is read.
        /// </summary>
        private void LayoutAngleLabel(double w, double h, double handleSize, double s)
        {
            double rowTop = GetStatusRowTop(h, handleSize);
            double right = 14 * s;
            double rightStretch = w - 108 * s;
            _angleLabel.FontSize = 13 * s;
            _angleLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double left = rightStretch - right - _angleLabel.DesiredSize.Width;
            LayoutLabelInStatusRow(_angleLabel, left, rowTop, handleSize, 13 * s);
        }

        /// <summary>
        /// Top of a handle-high row centred at 72% of body height, the same relY used for the
        /// handles. For example, h = 100 and handleSize = 30 give 57.
        /// </summary>
        private static double GetStatusRowTop(double h, double handleSize) => 0.72 * h - handleSize / 2;

        /// <summary>
        /// Measures the label at its natural size and centres it vertically inside the handle-high
        /// row that starts at rowTop; only left is used horizontally.
        /// </summary>
        private static void LayoutLabelInStatusRow(
            TextBlock label,
            double left,
            double rowTop,
            double handleSize,
            double fontSize,
            FontWeight? fontWeight = null)
        {
            label.FontSize = fontSize;
            if (fontWeight.HasValue)
                label.FontWeight = fontWeight.Value;
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, rowTop + (handleSize - label.DesiredSize.Height) / 2);
        }

        private static FluentIcon CreateMdl2Icon(string icon) => new FluentIcon
        {
            Icon = icon,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
            IsHitTestVisible = false
        };

        private static FluentIcon CreateStretchArrowIcon() => new FluentIcon
        {
            Icon = "autofitWidth",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
            IsHitTestVisible = false
        };

        // ---------------- Handles ----------------

        private void AddStretchHandle(double insetDip, double relY, double fontRatio, HandleAnchor anchor)
        {
            var btn = new Button
            {
                Style = CreateHandleStyle(cornerRadiusDip: 4),
                Cursor = System.Windows.Input.Cursors.SizeWE,
                Focusable = false,
                Content = CreateStretchArrowIcon(),
                Tag = DragHandleTag
            };
            WireHandleDrag(btn, DragMode.ResizeLength);
            _handles.Add((btn, insetDip, relY, fontRatio, anchor));
            Children.Add(btn);
        }

        /// <summary>
        /// A click handler takes precedence: when one is given, the dragMode argument is ignored
        /// and the button is neither tagged nor wired for dragging. The SizeWE cursor is chosen
        /// only for ResizeLength.
        /// </summary>
        private void AddGlyphHandle(
            string glyph,
            double insetDip,
            double relY,
            RoutedEventHandler? clickHandler,
            double fontRatio,
            HandleAnchor anchor,
            DragMode dragMode = DragMode.None)
        {
            var btn = new Button
            {
                Style = CreateHandleStyle(cornerRadiusDip: 4),
                Cursor = dragMode == DragMode.ResizeLength ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Content = CreateMdl2Icon(glyph)
            };

            if (clickHandler != null)
            {
                btn.Click += clickHandler;
            }
            else if (dragMode != DragMode.None)
            {
                btn.Tag = DragHandleTag;
                WireHandleDrag(btn, dragMode);
            }

            _handles.Add((btn, insetDip, relY, fontRatio, anchor));
            Children.Add(btn);
        }

        /// <summary>正方形手柄样式：浅灰底 + 灰色描边。</summary>
        private static Style CreateHandleStyle(double cornerRadiusDip)
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromArgb(238, 248, 248, 248))));
            style.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(Color.FromArgb(170, 119, 119, 119))));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.TemplateProperty, CreateSquareHandleTemplate(cornerRadiusDip)));
            return style;
        }

        /// <summary>
        /// Returns the cached style when the requested corner radius is within 0.01 of the cached
        /// one. Otherwise it builds and caches a new one, which happens when Scale changes, because
        /// the radius is 4 × Scale.
        /// </summary>
        private Style GetHandleStyle(double cornerRadiusDip)
        {
            if (_cachedHandleStyle != null && Math.Abs(_cachedHandleStyleCorner - cornerRadiusDip) < 0.01)
                return _cachedHandleStyle;

            _cachedHandleStyleCorner = cornerRadiusDip;
            _cachedHandleStyle = CreateHandleStyle(cornerRadiusDip);
            return _cachedHandleStyle;
        }

        /// <summary>按给定圆角生成的方形手柄模板。</summary>
        private static ControlTemplate CreateSquareHandleTemplate(double cornerRadiusDip)
        {
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadiusDip));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            return template;
        }

        /// <summary>
        /// All three press handlers use handledEventsToo set to true, so a press still reaches the
        /// band when child elements handled it. On a successful start, the device is captured to
        /// the whole control so that move events keep arriving after the pointer leaves the band.
        /// </summary>
        private void WireMoveBand(Border band)
        {
            band.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                if (TryBeginDrag(DragMode.Move, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
                {
                    // The field is set only if Capture did not throw; failures are ignored, and
                    // the drag then relies on the id recorded by TryBeginDrag.
                    try { e.StylusDevice?.Capture(this); _captureStylus = e.StylusDevice; } catch { }
                    e.Handled = true;
                }
            }), true);
            band.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch == null) return;
                if (TryBeginDrag(DragMode.Move, e.GetTouchPoint(this).Position, touch.Id))
                {
                    try { touch.Capture(this); _captureTouch = touch; } catch { }
                    e.Handled = true;
                }
            }), true);
            band.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
            {
                // Mouse presses that RulerManipInkSuppress says to ignore never start a move.
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                {
                    return;
                }
                if (TryBeginDrag(DragMode.Move, e.GetPosition(this), 0))
                {
                    CaptureMouse();
                    e.Handled = true;
                }
            }), true);
        }

        /// <summary>
        /// Several events can end the same drag. Each handler checks ShouldEndDragFor… first, and
        /// that returns false once _dragMode is None, so repeated release or lost-capture events
        /// end the drag only once. Only the preview up handlers mark the event handled.
        /// </summary>
        private void WireDragEndHandlers(UIElement target)
        {
            target.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler((_, e) =>
            {
                if (!ShouldEndDragForStylus(e.StylusDevice))
                {
                    return;
                }

                EndDrag();
                e.Handled = true;
            }), true);
            target.AddHandler(UIElement.StylusUpEvent, new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }), true);
            target.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }), true);
            target.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (!ShouldEndDragForTouch(e.TouchDevice))
                {
                    return;
                }

                EndDrag();
                e.Handled = true;
            }), true);
            target.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
            {
                if (!ShouldEndDragForMouse(e))
                {
                    return;
                }

                EndDrag();
                e.Handled = true;
            }), true);
        }

        /// <summary>
        /// Same press logic as WireMoveBand but for any mode. The button also gets its own end
        /// handlers, because pressing it starts the drag.
        /// </summary>
        private void WireHandleDrag(Button btn, DragMode mode)
        {
            btn.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                if (TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
                {
                    try { e.StylusDevice?.Capture(this); _captureStylus = e.StylusDevice; } catch { }
                    e.Handled = true;
                }
            }), true);
            btn.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch == null) return;
                if (TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id))
                {
                    try { touch.Capture(this); _captureTouch = touch; } catch { }
                    e.Handled = true;
                }
            }), true);
            btn.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
            {
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                {
                    return;
                }
                if (TryBeginDrag(mode, e.GetPosition(this), 0))
                {
                    CaptureMouse();
                    e.Handled = true;
                }
            }), true);
            WireDragEndHandlers(btn);
        }

        /// <summary>
        /// Moves are applied only for the stylus that was captured or whose id started the drag;
        /// other pens pass through untouched.
        /// </summary>
        protected override void OnPreviewStylusMove(StylusEventArgs e)
        {
            if (_dragMode != DragMode.None &&
                (_captureStylus?.Id == e.StylusDevice?.Id || _activeContactId == e.StylusDevice?.Id))
            {
                ContinueDrag(e.GetPosition(this));
                e.Handled = true;
            }

            base.OnPreviewStylusMove(e);
        }

        /// <summary>
        /// Touch moves match either the captured device instance or the starting id, so a second
        /// finger on the control does not steer the drag.
        /// </summary>
        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            var touch = e.TouchDevice;
            if (_dragMode != DragMode.None && touch != null
                && (ReferenceEquals(_captureTouch, touch) || _activeContactId == touch.Id))
            {
                ContinueDrag(e.GetTouchPoint(this).Position);
                e.Handled = true;
            }

            base.OnPreviewTouchMove(e);
        }

        /// <summary>
        /// Mouse moves drive a drag only while this control holds mouse capture and the event was
        /// not promoted from a stylus.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (_dragMode != DragMode.None && IsMouseCaptured && e.StylusDevice == null)
            {
                ContinueDrag(e.GetPosition(this));
                e.Handled = true;
            }

            base.OnPreviewMouseMove(e);
        }

        /// <summary>
        /// Control-level backstops: these end the drag even when the release lands on a child that
        /// has no end handlers of its own.
        /// </summary>
        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            if (ShouldEndDragForStylus(e.StylusDevice))
                EndDrag();
            base.OnPreviewStylusUp(e);
        }

        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            if (ShouldEndDragForTouch(e.TouchDevice))
                EndDrag();
            base.OnPreviewTouchUp(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (ShouldEndDragForMouse(e))
                EndDrag();
            base.OnPreviewMouseLeftButtonUp(e);
        }

        protected override void OnLostStylusCapture(StylusEventArgs e)
        {
            if (ShouldEndDragForStylus(e.StylusDevice))
                EndDrag();
            base.OnLostStylusCapture(e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            if (ShouldEndDragForMouse(e))
                EndDrag();
            base.OnLostMouseCapture(e);
        }

        private void OnLostTouchCapture(object sender, TouchEventArgs e)
        {
            if (ShouldEndDragForTouch(e.TouchDevice))
                EndDrag();
        }

        /// <summary>
        /// Rejects a new drag while one is active, and rejects a Move when RulerMoveDragPolicy
        /// disallows it at that ink point. Otherwise it records the start state, registers the
        /// contact with the constraint service, hides the measurement for move and rotate, and
        /// fixes the left-end pivot for rotate and resize.
        /// </summary>
        private bool TryBeginDrag(DragMode mode, Point localOnControl, int contactId)
        {
            if (_dragMode != DragMode.None)
            {
                return false;
            }

            var inkPoint = LocalToInk(localOnControl);
            if (mode == DragMode.Move && !RulerMoveDragPolicy.CanBeginMoveDrag(_constraintService, inkPoint))
            {
                return false;
            }

            _dragMode = mode;
            _activeContactId = contactId;
            _dragStartInk = inkPoint;
            _dragStartCenter = _model.CenterInk;
            _dragStartAngle = _model.AngleDeg;
            _dragStartLength = _model.LengthDip;
            _constraintService.TrackManipContact(contactId);
            if (mode is DragMode.Move or DragMode.Rotate)
            {
                HideMeasureLabel();
            }
            if (mode is DragMode.Rotate or DragMode.ResizeLength)
            {
                _dragPivotInk = RulerGeometry.GetLeftPivotInk(_model);
            }
            return true;
        }

        /// <summary>
        /// Recomputes the model from the start snapshots and the current ink point, then notifies.
        /// A Move adds the pointer's total offset to the start centre: for example, a start centre
        /// of (200,150) with the pointer moved by (30,−10) gives (230,140).
        /// </summary>
        private void ContinueDrag(Point localOnControl)
        {
            var inkPoint = LocalToInk(localOnControl);
            switch (_dragMode)
            {
                case DragMode.Move:
                {
                    var delta = inkPoint - _dragStartInk;
                    _model.CenterInk = new Point(_dragStartCenter.X + delta.X, _dragStartCenter.Y + delta.Y);
                    break;
                }
                case DragMode.Rotate:
                {
                    // The rotation is the angle between the start and current vectors from the
                    // pivot. Points within 1 unit of the pivot are skipped because their direction
                    // is unstable. For example, start (100,0) and current (0,100) give a 90°
                    // delta; from a start of 10° the angle becomes 100°, rounded to whole degrees
                    // and normalised.
                    var start = _dragStartInk - _dragPivotInk;
                    var current = inkPoint - _dragPivotInk;
                    if (start.Length > 1 && current.Length > 1)
                    {
                        var startAngle = Math.Atan2(start.Y, start.X);
                        var currentAngle = Math.Atan2(current.Y, current.X);
                        var deltaDeg = (currentAngle - startAngle) * 180.0 / Math.PI;
                        var angle = _dragStartAngle + deltaDeg;
                        _model.AngleDeg = NormalizeSignedAngleDeg(Math.Round(angle));
                        // The centre is recomputed from the fixed left pivot, so the ruler swings
                        // about its left end instead of its centre.
                        _model.CenterInk = RulerGeometry.CenterFromLeftPivot(_dragPivotInk, _model.AngleDeg, _model.DisplayLengthDip);
                    }
                    // Runs even when the pointer was too close to the pivot, so the label stays in
                    // step with the model.
                    UpdateAngleLabelText();
                    break;
                }
                case DragMode.ResizeLength:
                {
                    // Projects the pointer movement onto the ruler axis at the start angle.
                    // Dividing by Scale converts it to unscaled length: for example, 60 DIP at
                    // scale 1.5 adds 40. The result is clamped to the geometry's minimum and
                    // maximum.
                    var delta = RulerGeometry.DeltaAlongRulerAxis(_dragStartInk, inkPoint, _dragStartAngle);
                    var unscaledDelta = delta / _model.Scale;
                    var min = RulerGeometry.MinLengthDip();
                    var max = RulerGeometry.MaxLengthDip();
                    _model.LengthDip = Math.Clamp(_dragStartLength + unscaledDelta, min, max);
                    _model.CenterInk = RulerGeometry.CenterFromLeftPivot(
                        _dragPivotInk, _model.AngleDeg, _model.DisplayLengthDip);
                    break;
                }
            }

            // Called after every processed move, even if nothing changed, so RefreshLayout runs
            // for each move event.
            _model.NotifyChanged();
        }

        /// <summary>
        /// A length drag with pending tick geometry gets one full tick rebuild here. After that,
        /// all captures are released, each failure is swallowed, and the state returns to idle.
        /// </summary>
        private void EndDrag()
        {
            if (_dragMode == DragMode.ResizeLength && _pendingTickWidth >= 0)
            {
                RebuildTicks(_pendingTickWidth, _pendingTickScaleBandH);
            }

            // A stylus drag that began with contact id 0 is untracked by the captured stylus's id
            // instead of 0.
            var releasedContact = _activeContactId;
            if (releasedContact == 0 && _captureStylus != null)
            {
                releasedContact = _captureStylus.Id;
            }

            _constraintService.UntrackManipContact(releasedContact);
            try { _captureStylus?.Capture(null); } catch { }
            try { _captureTouch?.Capture(null); } catch { }

            _dragMode = DragMode.None;
            _activeContactId = 0;
            _captureStylus = null;
            _captureTouch = null;
            _pendingTickWidth = -1;
            // Mouse capture is released unconditionally, not only for mouse-driven drags.
            try { ReleaseMouseCapture(); } catch { }
            try { Mouse.Capture(null); } catch { }
        }

        private static string GetUnitButtonText(RulerUnit unit) =>
            unit == RulerUnit.Cm ? "cm" : "mm";

        /// <summary>
        /// Measures a detached TextBlock at unlimited size to get the label's natural width at the
        /// given font size.
        /// </summary>
        private static double MeasureUnitTextWidth(string text, double fontSize)
        {
            var probe = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.Normal };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }

        /// <summary>
        /// Toggles between cm and mm. The measurement label, whose length is stored in DIPs, is
        /// re-expressed and re-laid out in the new unit before the model is notified.
        /// </summary>
        private void OnUnitButtonClick(object sender, RoutedEventArgs e)
        {
            _model.Unit = _model.Unit == RulerUnit.Cm ? RulerUnit.Mm : RulerUnit.Cm;
            if (_hasMeasureLength)
            {
                UpdateMeasureLabelText();
                LayoutMeasureLabel();
            }
            _model.NotifyChanged();
            e.Handled = true;
        }

        // ---------------- 事件：点击手柄 ----------------

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(_model);
            e.Handled = true;
        }

        /// <summary>
        /// Any scale below 1.49 switches to 1.5, and anything else returns to 1.0. The pivot is
        /// read before the scale changes, so the left end stays where it was. The measurement label
        /// is hidden.
        /// </summary>
        private void OnZoomClick(object sender, RoutedEventArgs e)
        {
            var pivot = RulerGeometry.GetLeftPivotInk(_model);
            var next = _model.Scale < 1.49 ? 1.5 : 1.0;
            _model.Scale = next;
            _model.CenterInk = RulerGeometry.CenterFromLeftPivot(
                pivot, _model.AngleDeg, _model.DisplayLengthDip);
            HideMeasureLabel();
            _model.NotifyChanged();
            e.Handled = true;
        }

        /// <summary>
        /// Shows the negated, normalised angle as a whole number. A positive RotateTransform turns
        /// clockwise on screen, so a model angle of 30 is shown as "-30°".
        /// </summary>
        private void UpdateAngleLabelText()
        {
            var signed = (int)Math.Round(-NormalizeSignedAngleDeg(_model.AngleDeg));
            _angleLabel.Text = $"{signed}°";
        }

        /// <summary>
        /// Maps any angle into (−180, 180]. C# % keeps the dividend's sign: 370 gives 10, −190
        /// gives 170, and −180 gives 180. Values within 1e-9 of zero snap to exactly 0.
        /// </summary>
        private static double NormalizeSignedAngleDeg(double angle)
        {
            var result = angle % 360.0;
            if (result > 180.0)
                result -= 360.0;
            if (result <= -180.0)
                result += 360.0;
            if (Math.Abs(result) < 1e-9)
                return 0.0;
            return result;
        }

        // ---------------- 坐标转换 ----------------

        private Point LocalToInk(Point localOnControl)
        {
            if (Parent is UIElement parent)
            {
                try
                {
                    var onParent = TranslatePoint(localOnControl, parent);
                    return _overlayToInk(onParent);
                }
                catch
                {
                    // fall through
                }
            }

            return _overlayToInk(localOnControl);
        }

        // ---------------- 布局 ----------------

        public void RefreshLayout()
        {
            var s = _model.Scale;
            var w = _model.DisplayLengthDip;
            var h = _model.DisplayBodyHeightDip;

            Width = w;
            Height = h;
            SetLeft(this, _model.CenterInk.X - w / 2);
            SetTop(this, _model.CenterInk.Y - h / 2);
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = new RotateTransform(_model.AngleDeg);

            double strokeThickness = 1.0 * s;
            _bodyBorder.Width = w;
            _bodyBorder.Height = h;
            _bodyBorder.BorderThickness = new Thickness(strokeThickness);
            _bodyBorder.CornerRadius = new CornerRadius(4 * s);

            const double scaleBandRatio = ScaleBandRatio;
            // The scale band is the top 40% of the body; the divider, the tick canvas and the
            // upper move band are all sized from it.
            double scaleBandH = h * scaleBandRatio;

            // 分隔线位于刻度带底边，左右两侧各留 4 局部单位的间距。
            const double ticksInset = 4;
            _scaleDivider.X1 = ticksInset * s;
            _scaleDivider.Y1 = scaleBandH;
            _scaleDivider.X2 = w - ticksInset * s;
            _scaleDivider.Y2 = scaleBandH;
            _scaleDivider.StrokeThickness = strokeThickness;

            _scaleMoveBand.Width = w;
            double scaleMoveFromTop = 10 * s;
            // Math.Max keeps the height non-negative when the band is shorter than the 10*s
            // offset.
            double scaleMoveHeight = Math.Max(0, scaleBandH - scaleMoveFromTop);
            _scaleMoveBand.Height = scaleMoveHeight;
            Canvas.SetLeft(_scaleMoveBand, 0);
            Canvas.SetTop(_scaleMoveBand, scaleMoveFromTop);

            _moveBand.Width = w;
            _moveBand.Height = h - scaleBandH;
            Canvas.SetLeft(_moveBand, 0);
            Canvas.SetTop(_moveBand, scaleBandH);

            // May defer or throttle the rebuild depending on the drag mode; see
            // RebuildTicksIfNeeded.
            RebuildTicksIfNeeded(w, scaleBandH);

            // Every handle is a 30 DIP square before scaling.
            double handleSize = 30 * s;
            const double handleCornerRadius = 4;
            const double rotatePanelWidth = 78;

            double glyphCornerRadius = handleCornerRadius * s;
            var handleStyle = GetHandleStyle(glyphCornerRadius);

            bool isHandleDragInProgress = _dragMode != DragMode.None;

            if (!isHandleDragInProgress)
            {
                // 长度单位切换按钮
                _unitButton.Style = handleStyle;
                _unitButton.BorderThickness = new Thickness(strokeThickness);
                _unitButton.Height = handleSize;

                var unitText = _unitButton.Content as TextBlock;
                const double labelFont = 16;
                const double labelPad = 10;
                if (unitText != null)
                {
                    unitText.Text = GetUnitButtonText(_model.Unit);
                    unitText.FontSize = labelFont * s;
                    unitText.FontWeight = FontWeights.Normal;
                }

                // Width is sized for the wider of "cm" and "mm", so the button does not change
                // width when the unit toggles.
                double maxLabelWidth = Math.Max(
                    MeasureUnitTextWidth("cm", labelFont * s),
                    MeasureUnitTextWidth("mm", labelFont * s));
                _unitButton.Padding = new Thickness(labelPad * s, 0, labelPad * s, 0);
                _unitButton.Width = Math.Max(handleSize, maxLabelWidth + labelPad * 2 * s);
                // The left edge equals 78s + 15s + 6s, which is 99 at scale 1. LayoutMeasureLabel
                // uses the same sum.
                Canvas.SetLeft(_unitButton, rotatePanelWidth * s + handleSize / 2 + 6 * s);
                Canvas.SetTop(_unitButton, 0.72 * h - handleSize / 2);
            }

            UpdateAngleLabelText();
            LayoutAngleLabel(w, h, handleSize, s);

            if (!isHandleDragInProgress)
            {
                Panel.SetZIndex(_bodyBorder, 0);
                Panel.SetZIndex(_scaleMoveBand, 1);
                Panel.SetZIndex(_moveBand, 1);
                Panel.SetZIndex(_scaleDivider, 2);
                Panel.SetZIndex(_tickCanvas, 3);
                Panel.SetZIndex(_unitButton, 5);
                Panel.SetZIndex(_angleLabel, 4);
                Panel.SetZIndex(_measureLabel, 5);
            }

            if (!isHandleDragInProgress && _measureLabel.Visibility == Visibility.Visible)
            {
                LayoutMeasureLabel();
            }

            // Places each handle's centre at its inset from the anchor edge. For example, the
            // rotate handle with w = 400 and s = 1 has its centre at x = 322, so its left edge is
            // 307; its top is 0.72h − 15.
            foreach (var (button, insetDip, relY, ratio, anchor) in _handles)
            {
                if (!isHandleDragInProgress)
                {
                    button.Style = handleStyle;
                    button.BorderThickness = new Thickness(strokeThickness);
                }
                button.Width = handleSize;
                button.Height = handleSize;
                // The icon font scales with the handle, for example 30 × 0.72 = 21.6 for the
                // rotate icon at scale 1.
                if (button.Content is FluentIcon fluent)
                {
                    fluent.FontSize = handleSize * ratio;
                }

                double left = anchor == HandleAnchor.Left
                    ? insetDip * s
                    : w - insetDip * s;
                Canvas.SetLeft(button, left - handleSize / 2);
                Canvas.SetTop(button, relY * h - handleSize / 2);
                Panel.SetZIndex(button, 5);
            }
        }

        /// <summary>
        /// Move and rotate do not change length, so ticks are left alone during them. During a
        /// length drag, the canvas is resized at once but the ticks are rebuilt at most every 32
        /// ms, and the latest geometry is remembered for EndDrag.
        /// </summary>
        private void RebuildTicksIfNeeded(double w, double scaleBandH)
        {
            if (_dragMode is DragMode.Move or DragMode.Rotate)
                return;

            if (_dragMode == DragMode.ResizeLength)
            {
                _pendingTickWidth = w;
                _pendingTickScaleBandH = scaleBandH;
                _tickCanvas.Width = w;
                _tickCanvas.Height = scaleBandH;
                var nowMs = Environment.TickCount64;
                if (nowMs - _lastTickRebuildMs >= 32)
                {
                    RebuildTicks(w, scaleBandH);
                    _lastTickRebuildMs = nowMs;
                }
                return;
            }

            RebuildTicks(w, scaleBandH);
        }

        /// <summary>
        /// Clears and recreates every tick and label. The centimetre count comes from the unscaled
        /// LengthDip minus 20 DIP of end margins, with a minimum of 1, while the spacing uses
        /// Scale. For example, LengthDip 400 gives round(380 / 37.795) = 10, labelled 0 to 10.
        /// </summary>
        private void RebuildTicks(double w, double scaleBandH)
        {
            _tickCanvas.Children.Clear();

            double s = _model.Scale;

            _tickCanvas.Width = w;
            _tickCanvas.Height = scaleBandH;

            double startX = 10 * s;
            double centimeterSpacingDip = 37.7952755906;
            double spacing = centimeterSpacingDip * s;
            int count = Math.Max(1, (int)Math.Round((_model.LengthDip - 20) / centimeterSpacingDip));

            double baseLineY = 4 * s;
            double majorLength = scaleBandH * 0.38;
            double centimeterLength = scaleBandH * 0.26;
            double sixMillimeterLength = scaleBandH * 0.16;

            double labelFont = 14 * s;
            // Millimetre ticks. Every tenth index is skipped because the major loop draws
            // centimetre marks. Half-centimetre marks are longer and thicker. The loop stops once
            // a tick would pass the right margin at w − 10s.
            for (int i = 1; i < count * 10; i++)
            {
                if (i % 10 == 0)
                    continue;

                double x = startX + i * spacing / 10;
                if (x > w - startX) break;

                bool isFive = i % 5 == 0;
                var tick = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = baseLineY,
                    Y2 = baseLineY + (isFive ? centimeterLength : sixMillimeterLength),
                    Stroke = Brushes.Black,
                    StrokeThickness = (isFive ? 0.9 : 0.55) * s
                };
                _tickCanvas.Children.Add(tick);
            }

            // Centimetre ticks with centred numeric labels under them. A 0.5 DIP tolerance keeps
            // the last mark when rounding puts it just past the margin.
            for (int i = 0; i <= count; i++)
            {
                double x = startX + i * spacing;
                if (x > w - startX + 0.5) break;
                var tick = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = baseLineY,
                    Y2 = baseLineY + majorLength,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.2 * s
                };
                _tickCanvas.Children.Add(tick);

                var lbl = new TextBlock
                {
                    Text = i.ToString(CultureInfo.InvariantCulture),
                    FontSize = labelFont,
                    Foreground = Brushes.Black,
                    IsHitTestVisible = false
                };
                lbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(lbl, x - lbl.DesiredSize.Width / 2);
                Canvas.SetTop(lbl, baseLineY + majorLength + 1 * s);
                _tickCanvas.Children.Add(lbl);
            }
        }
    }
}
