/*
 * Presents the options list shared by all registered pickers as an overlay. Open builds one button
 * per item and shows the host transparent and not hit-testable; FinishOpen then places the list
 * near the trigger and makes it visible and clickable, either at once or after the dispatcher's
 * Loaded pass. A generation counter, raised by every Open and Close, makes a deferred FinishOpen
 * give up if anything happened in between. Preview release handlers on the window close the list
 * when a mouse, touch or pen release lands outside both the list and the active trigger, and
 * choosing an option passes the value back to the picker and closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen
{
    /// <summary>
    /// Presents one <see cref="SettingsFlyoutPicker"/> options list as an overlay <see cref="Border"/>
    /// inside the window (not a <see cref="System.Windows.Controls.Primitives.Popup"/>).
    /// Popups use shadow/piping paths that can wash out the cursor on some panels.
    /// Only one picker is open at a time across the settings page.
    /// </summary>
    public partial class SettingsFlyoutPickerHost : UserControl
    {
        public static readonly DependencyProperty PositioningRootProperty =
            DependencyProperty.Register(nameof(PositioningRoot), typeof(FrameworkElement), typeof(SettingsFlyoutPickerHost),
                new PropertyMetadata(null));

        /// <summary>
        /// Read only by CollectPenFallbackButtons to gather the triggers of every registered
        /// picker.
        /// </summary>
        private readonly List<SettingsFlyoutPicker> _registeredPickers = new();
        /// <summary>
        /// The buttons built for the current list; Close empties it.
        /// </summary>
        private readonly List<Button> _optionButtons = new();

        /// <summary>
        /// Set together with _flyoutOpen in Open and cleared together in Close.
        /// </summary>
        private SettingsFlyoutPicker? _activePicker;
        private bool _flyoutOpen;
        /// <summary>True after layout/opacity; ignore clicks during the frame we open (same tap as trigger).</summary>
        private bool _optionsAcceptInput;
        /// <summary>
        /// Example: Open captures 5 and defers FinishOpen; a Close before the deferred call raises
        /// the counter to 6, so FinishOpen returns without showing anything.
        /// </summary>
        private int _openGeneration;
        /// <summary>
        /// At most one window is subscribed at a time; AttachToWindow removes the old handlers
        /// first.
        /// </summary>
        private Window? _attachedWindow;
        /// <summary>
        /// Cached result of the ancestor walk, used only when PositioningRoot is not set.
        /// </summary>
        private FrameworkElement? _positioningRoot;

        public SettingsFlyoutPickerHost()
        {
            InitializeComponent();
            // Attaches on load, when Window.GetWindow can find the hosting window.
            Loaded += (_, _) => EnsureWindowAttached();
        }

        public FrameworkElement? PositioningRoot
        {
            get => (FrameworkElement?)GetValue(PositioningRootProperty);
            set => SetValue(PositioningRootProperty, value);
        }

        public bool IsOpenFor(SettingsFlyoutPicker picker) =>
            _flyoutOpen && ReferenceEquals(_activePicker, picker);

        public void RegisterPicker(SettingsFlyoutPicker picker)
        {
            // The Contains check keeps registration idempotent, since a picker registers both when
            // its host changes and on each load.
            if (!_registeredPickers.Contains(picker))
                _registeredPickers.Add(picker);
        }

        public void UnregisterPicker(SettingsFlyoutPicker picker)
        {
            _registeredPickers.Remove(picker);
            // Closing here stops an unloaded picker from leaving its list on screen.
            if (ReferenceEquals(_activePicker, picker))
                Close();
        }

        public void AttachToWindow(Window window)
        {
            // Attaching to the same window again is a no-op, which avoids double subscriptions.
            if (ReferenceEquals(_attachedWindow, window))
                return;

            DetachFromWindow();
            _attachedWindow = window;
            window.PreviewMouseLeftButtonUp += Window_DismissIfOutsideOnUp;
            window.PreviewTouchUp += Window_DismissIfOutsideTouchOnUp;
            window.PreviewStylusUp += Window_DismissIfOutsideStylusOnUp;
        }

        public void DetachFromWindow()
        {
            if (_attachedWindow == null)
                return;

            _attachedWindow.PreviewMouseLeftButtonUp -= Window_DismissIfOutsideOnUp;
            _attachedWindow.PreviewTouchUp -= Window_DismissIfOutsideTouchOnUp;
            _attachedWindow.PreviewStylusUp -= Window_DismissIfOutsideStylusOnUp;
            _attachedWindow = null;
        }

        public void Open(SettingsFlyoutPicker picker)
        {
            if (!picker.IsInteractionAllowed())
            {
                Close();
                return;
            }

            // Opening the picker whose list is already open acts as a toggle and closes it.
            if (IsOpenFor(picker))
            {
                Close();
                return;
            }

            // Clears any other picker's list and raises the generation, which cancels a pending
            // FinishOpen before this open takes over the host.
            Close();

            _activePicker = picker;
            _flyoutOpen = true;
            _optionsAcceptInput = false;

            RepopulateOptions(picker);
            // The host is visible so the options join layout and can be measured, but transparent
            // and not hit-testable so the opening tap cannot land on an option.
            Visibility = Visibility.Visible;
            IsHitTestVisible = false;
            FlyoutRoot.Opacity = 0;

            var generation = ++_openGeneration;
            ScheduleFinishOpen(generation, picker);
        }

        private void ScheduleFinishOpen(int openGeneration, SettingsFlyoutPicker picker)
        {
            // If the trigger is already laid out, the list is finished at once; otherwise
            // FinishOpen waits for the dispatcher's Loaded priority so layout runs first.
            if (picker.IsLoaded && picker.TriggerButton.IsVisible &&
                picker.TriggerButton.ActualWidth > 0 && picker.TriggerButton.ActualHeight > 0)
            {
                FinishOpen(openGeneration, picker);
                return;
            }

            Dispatcher.BeginInvoke(new Action(() => FinishOpen(openGeneration, picker)), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void FinishOpen(int openGeneration, SettingsFlyoutPicker picker)
        {
            if (openGeneration != _openGeneration)
                return;
            if (!ReferenceEquals(_activePicker, picker))
                return;
            // Conditions may have changed while the call was deferred, such as the tab being
            // switched away.
            if (!picker.IsLoaded || !picker.IsInteractionAllowed())
            {
                Close();
                return;
            }

            PositionNearPicker(picker);
            // Applies the new margin and width before the list becomes opaque and takes input.
            UpdateLayout();
            FlyoutRoot.Opacity = 1;
            IsHitTestVisible = true;
            _optionsAcceptInput = true;
        }

        public void Close()
        {
            // Raising the generation here invalidates any FinishOpen still queued.
            _openGeneration++;
            _flyoutOpen = false;
            _optionsAcceptInput = false;
            _activePicker = null;
            Visibility = Visibility.Collapsed;
            IsHitTestVisible = false;
            // Opacity and margin are reset so the next open starts from a known state; Open sets
            // opacity back to 0 itself.
            FlyoutRoot.Opacity = 1;
            FlyoutRoot.Margin = new Thickness(0);
            OptionsPanel.Children.Clear();
            OptionsGrid.Children.Clear();
            _optionButtons.Clear();
        }

        /// <summary>
        /// Appends without clearing: the trigger of each registered picker that allows input, plus
        /// the option buttons only once the list is fully open and its picker still allows input.
        /// </summary>
        public void CollectPenFallbackButtons(ICollection<Button> list)
        {
            foreach (var p in _registeredPickers)
            {
                if (p.IsInteractionAllowed())
                    list.Add(p.TriggerButton);
            }

            if (_flyoutOpen && _optionsAcceptInput && _activePicker?.IsInteractionAllowed() == true)
            {
                foreach (var btn in _optionButtons)
                    list.Add(btn);
            }
        }

        private void EnsureWindowAttached()
        {
            if (_attachedWindow != null)
                return;

            var window = Window.GetWindow(this);
            if (window != null)
                AttachToWindow(window);
        }

        private void RepopulateOptions(SettingsFlyoutPicker picker)
        {
            // Grid mode shows OptionsGrid and hides the scrolling panel, and list mode does the
            // reverse; buttons go into whichever is visible.
            var useGrid = picker.ShowOptionsInGrid;
            OptionsGrid.Visibility = useGrid ? Visibility.Visible : Visibility.Collapsed;
            OptionsScroll.Visibility = useGrid ? Visibility.Collapsed : Visibility.Visible;
            Panel container = useGrid ? OptionsGrid : OptionsPanel;

            var optionStyleKey = picker.UseCompactTrigger ? "FlyoutOptionCompactButtonStyle" : "FlyoutOptionButtonStyle";
            Style optionStyle = (Style)FindResource(optionStyleKey);
            FlyoutChrome.Padding = picker.UseCompactTrigger ? new Thickness(0, 2, 0, 2) : new Thickness(0, 4, 0, 4);

            foreach (var item in picker.Items)
            {
                var btn = new Button
                {
                    Tag = item.Value,
                    Content = item.Label,
                    Style = optionStyle
                };
                if (useGrid)
                    LanguageFlyoutLayout.SizeButton(btn);

                btn.Click += OptionButton_Click;
                btn.MouseEnter += OptionButton_MouseEnter;
                btn.MouseLeave += OptionButton_MouseLeave;
                // The selected option gets the selected brush, every other option a transparent
                // background.
                ApplyOptionButtonBackground(btn, picker, item.Value);
                _optionButtons.Add(btn);
                container.Children.Add(btn);
            }
        }

        private void ApplyOptionButtonBackground(Button btn, SettingsFlyoutPicker picker, object? value)
        {
            btn.Background = picker.IsValueSelected(value)
                ? GetSelectedBrush()
                : Brushes.Transparent;
        }

        /// <summary>
        /// Falls back to fixed colors when the brush resource cannot be found.
        /// </summary>
        private Brush GetSelectedBrush() =>
            TryFindResource("ToolbarButtonSelectedBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(122, 184, 138));

        private Brush GetHoverBrush() =>
            TryFindResource("MenuPopupItemHoverBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(242, 242, 242));

        private void OptionButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || _activePicker == null)
                return;
            // The selected option keeps its selected brush while hovered.
            if (_activePicker.IsValueSelected(btn.Tag))
                return;

            btn.Background = GetHoverBrush();
        }

        private void OptionButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || _activePicker == null)
                return;

            ApplyOptionButtonBackground(btn, _activePicker, btn.Tag);
        }

        private void OptionButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored until FinishOpen allows input, so the tap that opened the list
            // cannot also pick an option.
            if (!_optionsAcceptInput || _activePicker == null)
                return;
            if (sender is not Button btn)
                return;

            var picker = _activePicker;
            var newValue = btn.Tag;
            var oldValue = picker.SelectedValue;
            // Choosing the current value only closes the list; SelectionChanged is not raised.
            if (Equals(oldValue, newValue))
            {
                Close();
                return;
            }

            // Runs before Close because Close clears _activePicker; the local variable keeps the
            // reference.
            picker.SetSelectedValueFromFlyout(newValue, oldValue);
            Close();
        }

        private void PositionNearPicker(SettingsFlyoutPicker picker)
        {
            var window = ResolvePositioningRoot();
            if (window == null)
                return;

            try
            {
                var trigger = picker.TriggerButton;
                if (picker.ShowOptionsInGrid)
                {
                    // In grid mode the host stretches over the root and
                    // LanguageFlyoutLayout.Arrange supplies the list's margin.
                    HorizontalAlignment = HorizontalAlignment.Stretch;
                    VerticalAlignment = VerticalAlignment.Stretch;
                    FlyoutRoot.Margin = LanguageFlyoutLayout.Arrange(window, trigger, FlyoutChrome, OptionsGrid);
                    return;
                }

                // Forces layout so the trigger's size and transform are current.
                window.UpdateLayout();
                picker.UpdateLayout();
                trigger.UpdateLayout();

                var pt = trigger.TransformToAncestor(window).Transform(new Point(0, 0));
                // Example: a 90-wide trigger with unset TriggerMinWidth gives 120; with
                // TriggerMinWidth 150 it gives 150; a 200-wide trigger gives 200.
                double width = picker.TriggerMinWidth > 0
                    ? Math.Max(trigger.ActualWidth, picker.TriggerMinWidth)
                    : Math.Max(trigger.ActualWidth, 120);

                FlyoutChrome.Width = width;

                double left = pt.X;
                double top = pt.Y + trigger.ActualHeight + 4;

                double flyoutW = width;
                const double pad = 8;
                const double bottomBar = 120;

                // Example: a root 800 wide with a 200-wide list gives maxLeft 592, so a trigger at
                // x 700 is pulled left to 592. A root 600 tall gives maxTop 480. If a maximum
                // falls below pad / 2, Math.Clamp throws and the catch applies.
                double maxLeft = Math.Max(0, window.ActualWidth - flyoutW - pad);
                double maxTop = Math.Max(0, window.ActualHeight - bottomBar);

                left = Math.Clamp(left, pad / 2, maxLeft);
                top = Math.Clamp(top, pad / 2, maxTop);

                FlyoutRoot.Margin = new Thickness(left, top, 0, 0);
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Top;
            }
            catch
            {
                // Fixed offset used whenever measuring or clamping throws, for example when the
                // trigger is not a descendant of the root.
                FlyoutRoot.Margin = new Thickness(40, 120, 0, 0);
            }
        }

        private FrameworkElement? ResolvePositioningRoot()
        {
            // An explicit PositioningRoot wins; otherwise the result of a one-time ancestor walk
            // is reused.
            if (PositioningRoot != null)
                return PositioningRoot;

            if (_positioningRoot != null)
                return _positioningRoot;

            _positioningRoot = this;
            // Starts at the logical Parent and then follows visual parents, keeping the last
            // FrameworkElement seen, so the result is the outermost one.
            DependencyObject? current = Parent;
            while (current != null)
            {
                if (current is FrameworkElement fe)
                    _positioningRoot = fe;
                current = VisualTreeHelper.GetParent(current);
            }

            return _positioningRoot;
        }

        private void Window_DismissIfOutsideOnUp(object sender, MouseButtonEventArgs e)
        {
            DismissIfOutside(e.GetPosition(ResolvePositioningRoot()!));
        }

        private void Window_DismissIfOutsideTouchOnUp(object sender, TouchEventArgs e)
        {
            var p = e.GetTouchPoint(ResolvePositioningRoot()!);
            DismissIfOutside(p.Position);
        }

        private void Window_DismissIfOutsideStylusOnUp(object sender, StylusEventArgs e)
        {
            // Only a real pen proceeds here; finger input also raises stylus events, and the touch
            // handler covers it.
            if (e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Stylus)
                return;

            DismissIfOutside(e.GetPosition(ResolvePositioningRoot()!));
        }

        private void DismissIfOutside(Point pointInRoot)
        {
            // Releases are ignored while the list is closed or still opening.
            if (!_flyoutOpen || !_optionsAcceptInput)
                return;

            if (_activePicker != null && !_activePicker.IsInteractionAllowed())
            {
                Close();
                return;
            }

            // Releases on the list or on the active trigger are left to their own handlers.
            if (IsPointInsideActivePicker(pointInRoot))
                return;

            Close();
        }

        private bool IsPointInsideActivePicker(Point pointInRoot) =>
            IsPointInFlyout(pointInRoot) ||
            (_activePicker != null && ResolvePositioningRoot() is { } root &&
             IsPointInElement(_activePicker.TriggerButton, root, pointInRoot));

        private bool IsPointInFlyout(Point pointInRoot)
        {
            if (!_flyoutOpen || Visibility != Visibility.Visible)
                return false;

            var root = ResolvePositioningRoot();
            if (root == null)
                return false;

            return IsPointInElement(FlyoutRoot, root, pointInRoot);
        }

        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // While closed, or at points outside FlyoutRoot, the host's own area reports no hit,
            // so the overlay takes input only over the visible list.
            if (!_flyoutOpen || FlyoutRoot == null)
                return null;

            var point = hitTestParameters.HitPoint;
            if (!IsPointInElement(FlyoutRoot, this, point))
                return null;

            return new PointHitTestResult(this, point);
        }

        /// <summary>
        /// Tests against the element's box mapped into the root's coordinates; hidden or unsized
        /// elements, or ones that cannot be mapped to the root because TransformToAncestor throws,
        /// count as outside.
        /// </summary>
        private static bool IsPointInElement(FrameworkElement element, FrameworkElement root, Point pointInRoot)
        {
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return false;

            try
            {
                var fromChild = element.TransformToAncestor(root);
                var bounds = fromChild.TransformBounds(new Rect(new Point(), element.RenderSize));
                return bounds.Contains(pointInRoot);
            }
            catch
            {
                return false;
            }
        }
    }
}
