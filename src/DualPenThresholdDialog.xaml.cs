/*
 * Calibration dialog that records two contact-diameter thresholds, one for the pen and one for the
 * eraser, either from the contact size of a stylus touch on the ink canvas or from two sliders.
 * The constructor clamps the saved values into 1–2000 and stores them in _lastContactDia and
 * _lastEraserContactDia, and OnLoaded then wires the stylus, slider and cursor handlers. Which
 * threshold a touch updates depends on _isEraserTargetSelected, which is set by selecting a slider
 * or a card. If a stylus-down yields no diameter, it leaves a pending stylus id so that a later
 * move of the same stylus can supply one. OK publishes the rounded values as results, while Cancel
 * leaves them null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Ink;

namespace CalmeFen
{
    public partial class DualPenThresholdDialog : Window
    {
        /// <summary>
        /// لون خلفية اللوحة الرئيسية.
        /// </summary>
        public static readonly Color MainBoardBackgroundColor =
            Color.FromRgb(0x1B, 0x3A, 0x2D);

        /// <summary>
        /// Pen threshold in DIP. A value of 0 means nothing has been captured yet, and every writer
        /// clamps it to ThresholdSliderMin..ThresholdSliderMax.
        /// </summary>
        private double _lastContactDia;
        /// <summary>
        /// Eraser counterpart of _lastContactDia, with the same rule that 0 means empty and the
        /// same clamping.
        /// </summary>
        private double _lastEraserContactDia;
        /// <summary>
        /// Set while code writes PenThresholdSlider.Value, so that PenThresholdSlider_ValueChanged
        /// ignores the echo and the rounded slider value does not overwrite the unrounded model
        /// value.
        /// </summary>
        private bool _syncingPenSlider;
        /// <summary>
        /// The same guard for EraserThresholdSlider and _lastEraserContactDia.
        /// </summary>
        private bool _syncingEraserSlider;
        /// <summary>
        /// Clamped to 1–20 in the constructor and used as both ink width and ink height on the
        /// calibration canvas.
        /// </summary>
        private readonly double _mainPenWidthDip;
        private readonly Color _mainPenColor;
        /// <summary>
        /// True when the eraser slider or card was selected last. It decides which threshold a new
        /// stylus contact writes, which hint is shown and which card is highlighted.
        /// </summary>
        private bool _isEraserTargetSelected = false;
        /// <summary>
        /// Bounds shared by both sliders and by every stored threshold.
        /// </summary>
        private const double ThresholdSliderMin = 1.0;
        private const double ThresholdSliderMax = 2000.0;
        private string _penHintText = string.Empty;
        private string _eraserHintText = string.Empty;
        /// <summary>
        /// Id of a stylus whose down event gave no usable diameter. Later moves from that id retry
        /// the capture until one succeeds or the stylus lifts.
        /// </summary>
        private int? _pendingContactDiaStylusId;
        /// <summary>
        /// Which threshold the pending retry writes. It is set and cleared together with
        /// _pendingContactDiaStylusId.
        /// </summary>
        private bool? _pendingContactDiaIsEraserRegion;
        /// <summary>
        /// Keeps WireCalibrationCursorManagement from adding its handlers twice.
        /// </summary>
        private bool _calibrationCursorHookRegistered;

        /// <summary>
        /// قيمة قطر التلامس النشطة بوحدة DIP (نفس لوحة التحكم). <c>null</c> إن لم يُلتقط شيء.
        /// </summary>
        public double? ResultThreshold { get; private set; }

        /// <summary>عتبة ممحاة اللوحة الرئيسية.</summary>
        public int? ResultMainScreenEraserThreshold { get; private set; }

        /// <param name="savedMainScreenEraserPx"> آخر قطر محفوظ لعتبة الممحاة.</param>
        /// <param name="mainPenWidthDip"> قطر القلم المعروض في اللوحة الرئيسية.</param>
        public DualPenThresholdDialog(double? savedContactThreshold, int savedMainScreenEraserPx, double mainPenWidthDip, Color mainPenColor, Color boardBackground)
        {
            // Example: a width of 35 becomes 20, and 0.4 becomes 1.
            _mainPenWidthDip = Math.Clamp(mainPenWidthDip, 1.0, 20.0);
            _mainPenColor = mainPenColor;
            // A null or non-positive saved value leaves the field at 0, which the labels and
            // sliders treat as empty. A saved 3500 would be stored as 2000.
            if (savedContactThreshold is double tdip && tdip > 0)
                _lastContactDia = Math.Clamp(tdip, ThresholdSliderMin, ThresholdSliderMax);
            // The eraser threshold arrives as an int, and 0 or a negative value means none was
            // saved.
            if (savedMainScreenEraserPx >= 1)
                _lastEraserContactDia = Math.Clamp(savedMainScreenEraserPx, ThresholdSliderMin, ThresholdSliderMax);
            // The named controls exist only after InitializeComponent, so the host background
            // brush is assigned after it.
            InitializeComponent();
            this.Closed += DualPenThresholdDialog_Closed;
            UnifiedCalibrationHostBorder.Background = new SolidColorBrush(boardBackground);
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// Disables stylus gestures, sets the localized texts, pushes the model values into the
        /// sliders and labels, then attaches the slider, stylus, touch and cursor handlers. The
        /// selection starts on the pen.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Press-and-hold and flicks are turned off on both the window and the canvas so
                // that holding or flicking the stylus does not trigger those system gestures. Any
                // exception here is swallowed.
                Stylus.SetIsPressAndHoldEnabled(this, false);
                Stylus.SetIsFlicksEnabled(this, false);
                if (UnifiedCalibrationInkCanvas != null)
                {
                    Stylus.SetIsPressAndHoldEnabled(UnifiedCalibrationInkCanvas, false);
                    Stylus.SetIsFlicksEnabled(UnifiedCalibrationInkCanvas, false);
                }
            }
            catch { }

            // These window-level preview handlers see stylus input before the canvas does, so
            // capture runs even on points the canvas itself will handle.
            PreviewStylusDown += DualPenThresholdDialog_PreviewStylusDown_CaptureThreshold;
            PreviewStylusMove += DualPenThresholdDialog_PreviewStylusMove_CaptureThreshold;
            PreviewStylusUp += DualPenThresholdDialog_PreviewStylusUp_ClearPendingContactDia;

            TitleTextBlock.Text = Localizer.GetString("dialog.dual_pen_threshold_title");
            _penHintText = Localizer.GetString("dialog.dual_pen_threshold_hint");
            _eraserHintText = Localizer.GetString("dialog.dual_pen_eraser_hint");
            HintTextBlock.Text = _penHintText;
            OkButton.Content = Localizer.GetString("dialog.ok");
            CancelButton.Content = Localizer.GetString("dialog.cancel");
            this.Title = TitleTextBlock.Text;

            ApplyPenAttributesToInkCanvas(UnifiedCalibrationInkCanvas);
            // Passing onlyIfPositive false puts a slider at ThresholdSliderMin when no value was
            // saved.
            SyncPenSliderFromModel(onlyIfPositive: false);
            SyncEraserSliderFromModel(onlyIfPositive: false);
            UpdateCapturedLabel();
            UpdateEraserCapturedLabel();
            // ValueChanged is attached only after the initial sync, so setting the slider values
            // above never reaches these handlers.
            if (PenThresholdSlider != null)
            {
                PenThresholdSlider.ValueChanged += PenThresholdSlider_ValueChanged;
                // Focus, a mouse press and a touch press on a slider each make it the active
                // target.
                PenThresholdSlider.GotFocus += PenThresholdSlider_Selected;
                PenThresholdSlider.PreviewMouseDown += PenThresholdSlider_Selected;
                PenThresholdSlider.PreviewTouchDown += PenThresholdSlider_SelectedTouch;
            }
            if (EraserThresholdSlider != null)
            {
                EraserThresholdSlider.ValueChanged += EraserThresholdSlider_ValueChanged;
                EraserThresholdSlider.GotFocus += EraserThresholdSlider_Selected;
                EraserThresholdSlider.PreviewMouseDown += EraserThresholdSlider_Selected;
                EraserThresholdSlider.PreviewTouchDown += EraserThresholdSlider_SelectedTouch;
            }
            SetActiveHintBySelection(eraserSelected: false);
            UnifiedCalibrationInkCanvas?.Focus();
            ClickGuard.Attach(CancelButton, CancelButton_Click);
            ClickGuard.Attach(OkButton, OkButton_Click);
            if (UnifiedCalibrationInkCanvas != null)
            {
                // These canvas-level guards mark stylus or touch presses that land outside the
                // host border as handled.
                UnifiedCalibrationInkCanvas.PreviewStylusDown += UnifiedCalibrationInkCanvas_PreviewStylusDown_GuardBounds;
                UnifiedCalibrationInkCanvas.PreviewTouchDown += UnifiedCalibrationInkCanvas_PreviewTouchDown_GuardBounds;
            }
            WireCalibrationCursorManagement();
            // Sets the cursor once right away so that it matches the mouse position before any
            // movement.
            UpdateCalibrationCursorFromCurrentPosition();
        }

        /// <summary>
        /// Uses a 2 DIP tolerance, so a stylus at X = -1.5 passes and one at X = -3 is blocked.
        /// </summary>
        private void UnifiedCalibrationInkCanvas_PreviewStylusDown_GuardBounds(object sender, StylusDownEventArgs e)
        {
            if (!IsStylusInHostLocalBounds(e, UnifiedCalibrationHostBorder, 2.0))
            {
                e.Handled = true;
            }
        }

        private void UnifiedCalibrationInkCanvas_PreviewTouchDown_GuardBounds(object sender, TouchEventArgs e)
        {
            // نرفض اللمس حين تقع نقطته خارج حدود مضيف التجربة.
            if (UnifiedCalibrationHostBorder == null) return;
            // An unmeasured host lets the touch through. Unlike the stylus guard, no tolerance
            // applies here, so X = -1 is rejected.
            if (UnifiedCalibrationHostBorder.ActualWidth <= 0 || UnifiedCalibrationHostBorder.ActualHeight <= 0) return;
            var pt = e.GetTouchPoint(UnifiedCalibrationHostBorder).Position;
            if (pt.X < 0 || pt.X > UnifiedCalibrationHostBorder.ActualWidth || pt.Y < 0 || pt.Y > UnifiedCalibrationHostBorder.ActualHeight)
                e.Handled = true;
        }

        /// <summary>
        /// The single place that switches the target. It also swaps the hint text and restyles both
        /// cards.
        /// </summary>
        private void SetActiveHintBySelection(bool eraserSelected)
        {
            _isEraserTargetSelected = eraserSelected;
            HintTextBlock.Text = eraserSelected ? _eraserHintText : _penHintText;
            UpdateThresholdCardSelectionVisuals();
        }

        /// <summary>
        /// The selected card gets one brush for both background and border, and the other card gets
        /// a white background with a separate border brush. New brushes are created on each call.
        /// </summary>
        private void UpdateThresholdCardSelectionVisuals()
        {
            if (PenThresholdCard != null)
            {
                PenThresholdCard.Background = _isEraserTargetSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x7A, 0xB8, 0x8A));
                PenThresholdCard.BorderBrush = _isEraserTargetSelected ? new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)) : new SolidColorBrush(Color.FromRgb(0x7A, 0xB8, 0x8A));
            }
            if (EraserThresholdCard != null)
            {
                EraserThresholdCard.Background = _isEraserTargetSelected ? new SolidColorBrush(Color.FromRgb(0x7A, 0xB8, 0x8A)) : Brushes.White;
                EraserThresholdCard.BorderBrush = _isEraserTargetSelected ? new SolidColorBrush(Color.FromRgb(0x7A, 0xB8, 0x8A)) : new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
            }
        }

        /// <summary>
        /// Focus, mouse and touch events on sliders and cards all map to SetActiveHintBySelection
        /// with a fixed target.
        /// </summary>
        private void PenThresholdSlider_Selected(object sender, RoutedEventArgs e) => SetActiveHintBySelection(eraserSelected: false);
        private void EraserThresholdSlider_Selected(object sender, RoutedEventArgs e) => SetActiveHintBySelection(eraserSelected: true);
        private void PenThresholdSlider_SelectedTouch(object sender, TouchEventArgs e) => SetActiveHintBySelection(eraserSelected: false);
        private void EraserThresholdSlider_SelectedTouch(object sender, TouchEventArgs e) => SetActiveHintBySelection(eraserSelected: true);
        private void PenThresholdCard_Selected(object sender, RoutedEventArgs e) => SetActiveHintBySelection(eraserSelected: false);
        private void EraserThresholdCard_Selected(object sender, RoutedEventArgs e) => SetActiveHintBySelection(eraserSelected: true);
        private void PenThresholdCard_SelectedTouch(object sender, TouchEventArgs e) => SetActiveHintBySelection(eraserSelected: false);
        private void EraserThresholdCard_SelectedTouch(object sender, TouchEventArgs e) => SetActiveHintBySelection(eraserSelected: true);

        /// <summary>
        /// Returns false for a null or unmeasured host, so callers treat that case as outside. The
        /// test includes both edges, each widened by toleranceDip.
        /// </summary>
        private static bool IsStylusInHostLocalBounds(StylusEventArgs e, FrameworkElement host, double toleranceDip = 2.0)
        {
            if (host == null) return false;
            if (host.ActualWidth <= 0 || host.ActualHeight <= 0) return false;
            var pt = e.GetPosition(host);
            return pt.X >= -toleranceDip && pt.X <= host.ActualWidth + toleranceDip
                && pt.Y >= -toleranceDip && pt.Y <= host.ActualHeight + toleranceDip;
        }

        /// <summary>
        /// Without this, a first contact that arrives before layout would see zero width, and
        /// IsStylusInHostLocalBounds would reject it.
        /// </summary>
        private void EnsureCalibrationHostsMeasured()
        {
            // يفرض تحديث التخطيط إن لم يُقس المضيف بعد.
            if (UnifiedCalibrationHostBorder != null && UnifiedCalibrationHostBorder.ActualWidth <= 0)
                UpdateLayout();
        }

        /// <summary>
        /// Reads the stylus points relative to the canvas, gets a contact diameter from
        /// TouchStylusContactFeatures, clamps it, stores it in the pen or eraser field and
        /// refreshes that slider and label. A failed read or a diameter of 0 or less returns false
        /// and changes nothing. Success also clears any pending retry. Example: a diameter of 2600
        /// is stored as 2000.
        /// </summary>
        private bool TryApplyContactThresholdFromStylus(StylusEventArgs e, bool eraserRegion)
        {
            var ic = UnifiedCalibrationInkCanvas;
            if (ic == null) return false;
            if (!TouchStylusContactFeatures.TryGetContactDiameterMaxSide(e.GetStylusPoints(ic), out double dip) || dip <= 0) return false;
            dip = Math.Clamp(dip, ThresholdSliderMin, ThresholdSliderMax);
            if (eraserRegion)
            {
                _lastEraserContactDia = dip;
                // The stored value is positive here, so the slider always moves, and the sync flag
                // stops the slider handler from replacing the value with its rounded form.
                SyncEraserSliderFromModel(onlyIfPositive: true);
                UpdateEraserCapturedLabel();
            }
            else
            {
                _lastContactDia = dip;
                SyncPenSliderFromModel(onlyIfPositive: true);
                UpdateCapturedLabel();
            }
            _pendingContactDiaStylusId = null;
            _pendingContactDiaIsEraserRegion = null;
            return true;
        }

        /// <summary>
        /// Clears any earlier pending retry first. Outside the host it releases stylus capture and
        /// stops. Inside, it tries to capture at once and otherwise records the stylus id and
        /// target for the move handler. Exceptions are swallowed.
        /// </summary>
        private void DualPenThresholdDialog_PreviewStylusDown_CaptureThreshold(object sender, StylusDownEventArgs e)
        {
            try
            {
                EnsureCalibrationHostsMeasured();
                _pendingContactDiaStylusId = null;
                _pendingContactDiaIsEraserRegion = null;
                if (!IsStylusInHostLocalBounds(e, UnifiedCalibrationHostBorder, 2.0))
                {
                    CalmeFen.Ink.InkCanvasStrokeAdapter.ReleaseStylusCapture();
                    return;
                }

                // The target is read once here, so a selection change during the stroke does not
                // redirect its pending retry.
                bool eraserRegion = _isEraserTargetSelected;
                // Without a device id no retry can be matched, so only the immediate attempt
                // counts.
                int? sid = e.StylusDevice?.Id;

                if (eraserRegion)
                {
                    if (TryApplyContactThresholdFromStylus(e, true)) return;
                    if (sid.HasValue)
                    {
                        _pendingContactDiaStylusId = sid;
                        _pendingContactDiaIsEraserRegion = true;
                    }
                }
                else
                {
                    if (TryApplyContactThresholdFromStylus(e, false)) return;
                    if (sid.HasValue)
                    {
                        _pendingContactDiaStylusId = sid;
                        _pendingContactDiaIsEraserRegion = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the stylus recorded on down retries, and only inside the host. After one success
        /// the pending id is cleared, so further moves do nothing.
        /// </summary>
        private void DualPenThresholdDialog_PreviewStylusMove_CaptureThreshold(object sender, StylusEventArgs e)
        {
            if (!_pendingContactDiaStylusId.HasValue || e.StylusDevice == null) return;
            if (e.StylusDevice.Id != _pendingContactDiaStylusId.Value) return;
            bool eraserRegion = _pendingContactDiaIsEraserRegion ?? false;
            if (!IsStylusInHostLocalBounds(e, UnifiedCalibrationHostBorder, 2.0)) return;
            try
            {
                TryApplyContactThresholdFromStylus(e, eraserRegion);
            }
            catch { }
        }

        /// <summary>
        /// Lifting the pending stylus ends the retry window, and other stylus ids leave it alone.
        /// </summary>
        private void DualPenThresholdDialog_PreviewStylusUp_ClearPendingContactDia(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice == null || !_pendingContactDiaStylusId.HasValue) return;
            if (e.StylusDevice.Id == _pendingContactDiaStylusId.Value)
            {
                _pendingContactDiaStylusId = null;
                _pendingContactDiaIsEraserRegion = null;
            }
        }

        /// <summary>
        /// User changes reach the model after clamping. Programmatic syncs are skipped through
        /// _syncingPenSlider.
        /// </summary>
        private void PenThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingPenSlider)
                return;
            _lastContactDia = Math.Clamp(e.NewValue, ThresholdSliderMin, ThresholdSliderMax);
            UpdateCapturedLabel();
        }

        /// <summary>
        /// Mirror of the pen handler for the eraser slider.
        /// </summary>
        private void EraserThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingEraserSlider)
                return;
            _lastEraserContactDia = Math.Clamp(e.NewValue, ThresholdSliderMin, ThresholdSliderMax);
            UpdateEraserCapturedLabel();
        }

        /// <summary>
        /// Rounds only for display: 37.6 shows as 38 while the field keeps 37.6. With no value, it
        /// sets the minimum only when onlyIfPositive is false. The finally block resets the guard
        /// even if setting Value throws.
        /// </summary>
        private void SyncPenSliderFromModel(bool onlyIfPositive)
        {
            if (PenThresholdSlider == null)
                return;
            _syncingPenSlider = true;
            try
            {
                if (_lastContactDia > 0)
                {
                    PenThresholdSlider.Value = Math.Clamp(Math.Round(_lastContactDia), ThresholdSliderMin, ThresholdSliderMax);
                }
                else if (!onlyIfPositive)
                {
                    PenThresholdSlider.Value = ThresholdSliderMin;
                }
            }
            finally
            {
                _syncingPenSlider = false;
            }
        }

        /// <summary>
        /// Mirror of SyncPenSliderFromModel for EraserThresholdSlider and _lastEraserContactDia.
        /// </summary>
        private void SyncEraserSliderFromModel(bool onlyIfPositive)
        {
            if (EraserThresholdSlider == null)
                return;
            _syncingEraserSlider = true;
            try
            {
                if (_lastEraserContactDia > 0)
                {
                    EraserThresholdSlider.Value = Math.Clamp(Math.Round(_lastEraserContactDia), ThresholdSliderMin, ThresholdSliderMax);
                }
                else if (!onlyIfPositive)
                {
                    EraserThresholdSlider.Value = ThresholdSliderMin;
                }
            }
            finally
            {
                _syncingEraserSlider = false;
            }
        }

        /// <summary>
        /// Trial ink uses the main board's pen width and color, with an elliptical tip, pressure
        /// enabled and curve fitting off.
        /// </summary>
        private void ApplyPenAttributesToInkCanvas(System.Windows.Controls.InkCanvas canvas)
        {
            if (canvas == null) return;
            var da = canvas.DefaultDrawingAttributes;
            da.Width = _mainPenWidthDip;
            da.Height = _mainPenWidthDip;
            da.Color = _mainPenColor;
            da.StylusTip = System.Windows.Ink.StylusTip.Ellipse;
            da.IgnorePressure = false;
            da.FitToCurve = false;
        }

        /// <summary>
        /// Shows the rounded value through the localized format, so 12.4 appears as 12, or the
        /// empty text when the field is 0.
        /// </summary>
        private void UpdateCapturedLabel()
        {
            if (_lastContactDia > 0)
            {
                int r = (int)Math.Round(_lastContactDia);
                CapturedValueText.Text = string.Format(Localizer.GetString("dialog.dual_pen_thick_pen_threshold_fmt"), r);
            }
            else
                CapturedValueText.Text = Localizer.GetString("dialog.dual_pen_thick_pen_threshold_empty");
        }

        private void UpdateEraserCapturedLabel()
        {
            if (_lastEraserContactDia > 0)
            {
                int r = (int)Math.Round(_lastEraserContactDia);
                EraserCapturedValueText.Text = string.Format(Localizer.GetString("dialog.dual_pen_eraser_threshold_fmt"), r);
            }
            else
                EraserCapturedValueText.Text = Localizer.GetString("dialog.dual_pen_eraser_threshold_empty");
        }

        /// <summary>
        /// The results stay null because only OK assigns them.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Both results are rounded, and an unset field gives null. Math.Round rounds halves to
        /// even, so 37.5 becomes 38 and 36.5 becomes 36. The pen result stays a double and the
        /// eraser result becomes an int.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ResultThreshold = _lastContactDia > 0
                ? Math.Clamp(Math.Round(_lastContactDia), 0.5, ThresholdSliderMax)
                : (double?)null;
            ResultMainScreenEraserThreshold = _lastEraserContactDia > 0
                ? (int)Math.Round(Math.Clamp(_lastEraserContactDia, ThresholdSliderMin, ThresholdSliderMax))
                : (int?)null;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The handlers are added with handledEventsToo true, so they still run when the guards or
        /// the canvas have marked the event handled.
        /// </summary>
        private void WireCalibrationCursorManagement()
        {
            if (_calibrationCursorHookRegistered)
                return;
            _calibrationCursorHookRegistered = true;
            AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler(Calibration_PreviewStylus_HideCursorForTouch), true);
            AddHandler(Stylus.PreviewStylusMoveEvent, new StylusEventHandler(Calibration_PreviewStylus_HideCursorForTouch), true);
            AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Calibration_PostMouseMove_ShowCursor), true);
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(Calibration_PostMouseDown_ShowCursor), true);
        }

        /// <summary>
        /// Only touch digitizers hide the cursor. Stylus-type devices leave it unchanged.
        /// </summary>
        private static void Calibration_PreviewStylus_HideCursorForTouch(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice == null || e.StylusDevice.TabletDevice?.Type != TabletDeviceType.Touch)
                return;
            Mouse.OverrideCursor = Cursors.None;
        }

        /// <summary>
        /// Mouse events promoted from stylus or touch carry a StylusDevice and are ignored, so only
        /// a real mouse restores the cursor.
        /// </summary>
        private void Calibration_PostMouseMove_ShowCursor(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null)
                return;
            UpdateCalibrationCursorFromCurrentPosition();
        }

        private void Calibration_PostMouseDown_ShowCursor(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
                return;
            UpdateCalibrationCursorFromCurrentPosition();
        }

        /// <summary>
        /// Shows the pen cursor application-wide while the mouse is over the canvas or any visual
        /// inside it, and clears the override elsewhere. IsAncestorOf is called only for a Visual
        /// or Visual3D, because it rejects other dependency objects.
        /// </summary>
        private void UpdateCalibrationCursorFromCurrentPosition()
        {
            var ic = UnifiedCalibrationInkCanvas;
            if (ic == null)
            {
                Mouse.OverrideCursor = null;
                return;
            }
            var over = Mouse.DirectlyOver as System.Windows.DependencyObject;
            if (over != null && (over == ic ||
                                 ((over is Visual || over is System.Windows.Media.Media3D.Visual3D) &&
                                  ic.IsAncestorOf(over))))
            {
                ic.UseCustomCursor = true;
                ic.Cursor = Cursors.Pen;
                Mouse.OverrideCursor = Cursors.Pen;
            }
            else
                Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Mouse.OverrideCursor is application-wide, so it is cleared here to keep the pen or
        /// hidden cursor from outliving the dialog.
        /// </summary>
        private void DualPenThresholdDialog_Closed(object sender, EventArgs e)
            => Mouse.OverrideCursor = null;
    }
}
