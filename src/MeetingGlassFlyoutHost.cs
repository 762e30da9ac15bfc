/*
 * Provides one shared flyout surface that many pickers register with. Opening it for a picker
 * builds one button per item and shows the panel transparent and not hit-testable, until a
 * deferred finish step places it next to the picker's trigger and enables input. A generation
 * counter ties each deferred finish to the Open call that scheduled it, so any Close or reopen in
 * between cancels that finish. Release events on the attached window close the flyout when they
 * land outside it, and a release over the trigger tells the picker to skip its next click.
 * HitTestCore makes the host itself hit-testable only inside the visible flyout bounds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen
{
    public partial class MeetingGlassFlyoutHost : UserControl
    {
        /// <summary>
        /// Optional explicit coordinate root; when null, ResolvePositioningRoot walks up the tree
        /// and caches the topmost element instead.
        /// </summary>
        public static readonly DependencyProperty PositioningRootProperty =
            DependencyProperty.Register(nameof(PositioningRoot), typeof(FrameworkElement), typeof(MeetingGlassFlyoutHost),
                new PropertyMetadata(null));

        public FrameworkElement PositioningRoot
        {
            get => (FrameworkElement)GetValue(PositioningRootProperty);
            set => SetValue(PositioningRootProperty, value);
        }

        /// <summary>
        /// Pickers bound to this host, kept free of duplicates by RegisterPicker;
        /// CollectClickButtons reads it.
        /// </summary>
        private readonly List<MeetingGlassFlyoutPicker> _registeredPickers = new();
        /// <summary>
        /// Option buttons built by the current Open; Close empties this list along with the panels
        /// that hold them.
        /// </summary>
        private readonly List<Button> _optionButtons = new();

        private MeetingGlassFlyoutPicker? _activePicker;
        private bool _flyoutOpen;
        /// <summary>
        /// Stays false from Open until FinishOpen completes, so option clicks, outside dismissal
        /// and CollectClickButtons all ignore a flyout that is not yet positioned and visible.
        /// </summary>
        private bool _optionsAcceptInput;
        /// <summary>
        /// Incremented by every Open and Close; a deferred FinishOpen runs only if the value it
        /// captured still matches.
        /// </summary>
        private int _openGeneration;
        private Window? _attachedWindow;
        /// <summary>
        /// Cached result of the tree walk in ResolvePositioningRoot; consulted only while
        /// PositioningRoot is null.
        /// </summary>
        private FrameworkElement? _positioningRoot;

        public bool IsFlyoutOpen => _flyoutOpen;

        public event Action? FlyoutClosed;

        public MeetingGlassFlyoutHost()
        {
            InitializeComponent();
            // Hooks the containing window once loaded, unless a window is already attached through
            // AttachToWindow.
            Loaded += (_, _) => EnsureWindowAttached();
        }

        public bool IsOpenFor(MeetingGlassFlyoutPicker picker) => _flyoutOpen && ReferenceEquals(_activePicker, picker);

        public void RegisterPicker(MeetingGlassFlyoutPicker picker)
        {
            if (!_registeredPickers.Contains(picker))
            {
                _registeredPickers.Add(picker);
            }
        }

        public void UnregisterPicker(MeetingGlassFlyoutPicker picker)
        {
            _registeredPickers.Remove(picker);
            // Removing the picker that owns the open flyout closes it, so no options stay on
            // screen for a picker that has left.
            if (ReferenceEquals(_activePicker, picker))
            {
                Close();
            }
        }
        public void AttachToWindow(Window window)
        {
            // Attaching the same window again would subscribe the handlers twice, so it returns
            // early.
            if (ReferenceEquals(_attachedWindow, window))
            {
                return;
            }

            // Unhooks any previous window first, so only one window ever drives dismissal.
            DetachFromWindow();
            _attachedWindow = window;
            // Preview events tunnel from the window down, so a release anywhere in the window
            // reaches these handlers before the element under the pointer handles it.
            window.PreviewMouseLeftButtonUp += Window_DismissIfOutsideOnUp;
            window.PreviewTouchUp += Window_DismissIfOutsideTouchOnUp;
            window.PreviewStylusUp += Window_DismissIfOutsideStylusOnUp;
        }

        public void DetachFromWindow()
        {
            if (_attachedWindow == null)
            {
                return;
            }

            _attachedWindow.PreviewMouseLeftButtonUp -= Window_DismissIfOutsideOnUp;
            _attachedWindow.PreviewTouchUp -= Window_DismissIfOutsideTouchOnUp;
            _attachedWindow.PreviewStylusUp -= Window_DismissIfOutsideStylusOnUp;
            _attachedWindow = null;
        }

        public void Open(MeetingGlassFlyoutPicker picker)
        {
            // A trigger that is hidden or has zero size, for example inside a collapsed tab,
            // cannot open the flyout; any open flyout is closed instead.
            if (!picker.IsInteractionAllowed())
            {
                Close();
                return;
            }

            // A second open request from the same picker acts as a toggle and closes the flyout.
            if (IsOpenFor(picker))
            {
                Close();
                return;
            }

            // Clears the previous picker's buttons and raises FlyoutClosed if a different picker
            // had the flyout open.
            Close();

            _activePicker = picker;
            _flyoutOpen = true;
            _optionsAcceptInput = false;
            RepopulateOptions(picker);
            Visibility = Visibility.Visible;
            // The flyout is shown but transparent and not hit-testable, so it is never seen or
            // tapped at a stale position before FinishOpen places it.
            IsHitTestVisible = false;
            FlyoutRoot.Opacity = 0;

            // Captured before scheduling; FinishOpen compares it against the counter to detect
            // that it has been superseded.
            int openGeneration = ++_openGeneration;
            ScheduleFinishOpen(openGeneration, picker);
        }

        public void Close()
        {
            // Read before the reset so FlyoutClosed fires only when a flyout was actually open;
            // closing an already closed host still bumps the generation and cancels any pending
            // finish.
            bool wasOpen = _flyoutOpen;
            _openGeneration++;
            _flyoutOpen = false;
            _optionsAcceptInput = false;
            _activePicker = null;
            Visibility = Visibility.Collapsed;
            IsHitTestVisible = false;
            FlyoutRoot.Opacity = 1;
            FlyoutRoot.Margin = new Thickness(0);
            // Both containers are cleared, because the layout used for the previous open is not
            // tracked here.
            OptionsPanel.Children.Clear();
            OptionsGrid.Children.Clear();
            _optionButtons.Clear();
            if (wasOpen)
            {
                FlyoutClosed?.Invoke();
            }
        }

        /// <summary>
        /// Adds the trigger of every registered picker that can currently be tapped; option buttons
        /// are added only once the flyout is fully open and its picker is still interactable.
        /// </summary>
        public void CollectClickButtons(ICollection<Button> list)
        {
            foreach (MeetingGlassFlyoutPicker picker in _registeredPickers)
            {
                if (picker.IsInteractionAllowed())
                {
                    list.Add(picker.TriggerButton);
                }
            }

            if (!_flyoutOpen || !_optionsAcceptInput || _activePicker?.IsInteractionAllowed() != true)
            {
                return;
            }

            foreach (Button button in _optionButtons)
            {
                if (button.IsEnabled)
                {
                    list.Add(button);
                }
            }
        }

        private void ScheduleFinishOpen(int openGeneration, MeetingGlassFlyoutPicker picker)
        {
            // When the trigger is already laid out with a real size, the open finishes
            // synchronously; otherwise it is queued at Loaded priority so layout can run first.
            if (picker.IsLoaded && picker.TriggerButton.IsVisible && picker.TriggerButton.ActualWidth > 0 &&
                picker.TriggerButton.ActualHeight > 0)
            {
                FinishOpen();
                return;
            }

            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                (Action)FinishOpen);

            void FinishOpen()
            {
                // Any Close or newer Open since scheduling has changed the counter, which makes
                // this finish stale.
                if (openGeneration != _openGeneration)
                {
                    return;
                }

                if (!ReferenceEquals(_activePicker, picker))
                {
                    return;
                }

                // The picker may have been unloaded or hidden while the finish step was queued.
                if (!picker.IsLoaded || !picker.IsInteractionAllowed())
                {
                    Close();
                    return;
                }

                PositionNearPicker(picker);
                // Layout is applied with the new margin before the flyout is made opaque and
                // hit-testable.
                UpdateLayout();
                FlyoutRoot.Opacity = 1;
                IsHitTestVisible = true;
                _optionsAcceptInput = true;
            }
        }

        private void EnsureWindowAttached()
        {
            if (_attachedWindow != null)
            {
                return;
            }

            // Window.GetWindow returns null when the control is not inside a window; the host then
            // stays unattached.
            if (Window.GetWindow(this) is { } window)
            {
                AttachToWindow(window);
            }
        }

        private void RepopulateOptions(MeetingGlassFlyoutPicker picker)
        {
            bool useGrid = picker.ShowOptionsInGrid;
            OptionsGrid.Visibility = useGrid ? Visibility.Visible : Visibility.Collapsed;
            OptionsScroll.Visibility = useGrid ? Visibility.Collapsed : Visibility.Visible;
            Panel host = useGrid ? OptionsGrid : OptionsPanel;
            // FindResource throws if the style key cannot be found, so the option style must be
            // reachable from this control.
            Style optionStyle = (Style)FindResource("MeetingGlassFlyoutOptionStyle");
            foreach (SettingsFlyoutPickerItem item in picker.Items)
            {
                // Tag holds the item value, which the click and hover handlers read back.
                Button option = new()
                {
                    Tag = item.Value,
                    Content = item.Label,
                    Style = optionStyle,
                    IsEnabled = item.IsEnabled
                };
                if (useGrid)
                {
                    LanguageFlyoutLayout.SizeButton(option);
                }
                // Disabled items are still shown, but they get no click handler.
                if (item.IsEnabled)
                {
                    BottomToolbarControl.WireButton(option, OptionButton_Click);
                }

                option.MouseEnter += OptionButton_MouseEnter;
                option.MouseLeave += OptionButton_MouseLeave;
                // The selected item starts with the hover tint as its background, while every
                // other item starts transparent.
                ApplyOptionButtonBackground(option, picker, item.Value);
                _optionButtons.Add(option);
                host.Children.Add(option);
            }
        }

        private void ApplyOptionButtonBackground(Button btn, MeetingGlassFlyoutPicker picker, object? value)
        {
            // When the tint resource is missing, the brush falls back to transparent.
            btn.Background = picker.IsValueSelected(value)
                ? TryFindResource("MeetingChipTintHover") as Brush ?? Brushes.Transparent
                : Brushes.Transparent;
        }

        private void OptionButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || _activePicker is null)
            {
                return;
            }

            if (!btn.IsEnabled)
            {
                return;
            }

            // The selected option already carries the tint, so hovering it changes nothing.
            if (_activePicker.IsValueSelected(btn.Tag))
            {
                return;
            }

            btn.Background = TryFindResource("MeetingChipTintHover") as Brush ?? Brushes.Transparent;
        }

        private void OptionButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || _activePicker is null)
            {
                return;
            }

            // Restores the tint when the button is the selected option, or transparent otherwise.
            ApplyOptionButtonBackground(btn, _activePicker, btn.Tag);
        }

        private void OptionButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks that arrive before FinishOpen or after Close.
            if (!_optionsAcceptInput || _activePicker is null || sender is not Button btn || !btn.IsEnabled)
            {
                return;
            }

            object? newVal = btn.Tag;
            object? oldVal = _activePicker.SelectedValue;

            // Choosing the current value only closes the flyout, without raising SelectionChanged.
            if (Equals(oldVal, newVal))
            {
                Close();
                return;
            }

            // The picker is updated before Close, because Close sets _activePicker to null.
            _activePicker.SetSelectedValueFromFlyout(newVal, oldVal);
            Close();
        }

        private void PositionNearPicker(MeetingGlassFlyoutPicker picker)
        {
            // With no root to measure against, the margin stays as Close left it.
            FrameworkElement? screen = ResolvePositioningRoot();
            if (screen is null)
            {
                return;
            }

            try
            {
                Button trigger = picker.TriggerButton;

                // Grid layout hands placement to LanguageFlyoutLayout.Arrange, which returns the
                // margin; the host itself stretches to fill the root.
                if (picker.ShowOptionsInGrid)
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch;
                    VerticalAlignment = VerticalAlignment.Stretch;
                    FlyoutRoot.Margin = LanguageFlyoutLayout.Arrange(screen, trigger, FlyoutChrome, OptionsGrid);
                    return;
                }

                // Forces layout so that ActualWidth, ActualHeight and the transform reflect the
                // current state before measuring.
                screen.UpdateLayout();
                picker.UpdateLayout();
                trigger.UpdateLayout();
                Point origin = trigger.TransformToAncestor(screen).Transform(new Point(0, 0));
                // The flyout is at least as wide as the trigger and never narrower than 108.
                double minWidth = Math.Max(trigger.ActualWidth, 108);
                FlyoutChrome.MinWidth = minWidth;
                // NaN restores auto width, so the chrome measures to its content, bounded below by
                // MinWidth.
                FlyoutChrome.Width = double.NaN;
                FlyoutChrome.UpdateLayout();
                FlyoutRoot.UpdateLayout();
                double width = Math.Max(FlyoutChrome.ActualWidth, minWidth);
                double height = Math.Max(FlyoutChrome.ActualHeight, 1);

                // Keeps a 4px gap from the root's edges. For a root 800 wide and a flyout 200
                // wide, the upper bound is 596, so a trigger at X=700 gives posX=596. Math.Max
                // keeps that bound at 4 or more, so Math.Clamp does not throw when the flyout is
                // wider than the root.
                double posX = Math.Clamp(origin.X, 4, Math.Max(4, screen.ActualWidth - width - 4));
                double posY = origin.Y + trigger.ActualHeight + 4;
                double openAbove = origin.Y - height - 4;
                double clampedY;
                // Prefers below the trigger, then above, then a clamped position. For a root 600
                // high, a trigger at Y=500 and 40 high, and a flyout 150 high: posY=544 and 694
                // exceeds 596, while openAbove=346, so the flyout opens above.
                if (posY + height <= screen.ActualHeight - 4)
                {
                    clampedY = posY;
                }
                else if (openAbove >= 4)
                {
                    clampedY = openAbove;
                }
                else
                {
                    clampedY = Math.Clamp(posY, 4, Math.Max(4, screen.ActualHeight - height - 4));
                }

                FlyoutRoot.Margin = new Thickness(posX, clampedY, 0, 0);
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Top;
            }
            catch
            {
                // Any layout failure, such as TransformToAncestor throwing when the trigger is not
                // a descendant of the root, falls back to a fixed margin.
                FlyoutRoot.Margin = new Thickness(24, 80, 0, 0);
            }
        }

        private FrameworkElement? ResolvePositioningRoot()
        {
            if (PositioningRoot is not null)
            {
                return PositioningRoot;
            }

            if (_positioningRoot is not null)
            {
                return _positioningRoot;
            }

            // Climbs from the logical parent through the visual parents, keeping the last
            // FrameworkElement found, which is the topmost one, and caches it for later calls.
            _positioningRoot = this;
            System.Windows.DependencyObject? v = Parent;
            while (v != null)
            {
                if (v is FrameworkElement fe)
                {
                    _positioningRoot = fe;
                }

                v = System.Windows.Media.VisualTreeHelper.GetParent(v);
            }

            return _positioningRoot;
        }

        private void Window_DismissIfOutsideOnUp(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to the same root that the flyout bounds are measured
            // against.
            Point p = e.GetPosition(ResolvePositioningRoot());
            DismissIfOutside(p);
        }

        private void Window_DismissIfOutsideTouchOnUp(object? sender, TouchEventArgs e)
        {
            Point p = e.GetTouchPoint(ResolvePositioningRoot()).Position;
            DismissIfOutside(p);
        }

        private void Window_DismissIfOutsideStylusOnUp(object? sender, StylusEventArgs e)
        {
            // Pen taps are mapped to mouse events by WPF (IsStylusOverMouse on) — handled in the mouse handler.
            if (e.StylusDevice is not { TabletDevice.Type: TabletDeviceType.Touch })
            {
                return;
            }

            Point p = e.GetPosition(ResolvePositioningRoot());
            DismissIfOutside(p);
        }

        private void DismissIfOutside(Point pointInRoot)
        {
            // Releases that arrive before the flyout finished opening are ignored.
            if (!_flyoutOpen || !_optionsAcceptInput)
            {
                return;
            }

            // If the picker became hidden while open, the flyout closes on any release.
            if (_activePicker != null && !_activePicker.IsInteractionAllowed())
            {
                Close();
                return;
            }

            if (IsPointInFlyout(pointInRoot))
            {
                return;
            }

            if (_activePicker is not null)
            {
                FrameworkElement? screen = ResolvePositioningRoot();
                // Closing here on a release over the trigger would let the trigger's following
                // Click reopen the flyout, so the picker is told to swallow that click.
                if (screen is not null && IsPointInElement(_activePicker.TriggerButton, screen, pointInRoot))
                {
                    _activePicker.SuppressNextTriggerClick();
                }
            }

            Close();
        }

        private bool IsPointInFlyout(Point pointInRoot)
        {
            // A closed or hidden flyout contains no point.
            if (!_flyoutOpen || Visibility != Visibility.Visible)
            {
                return false;
            }

            FrameworkElement? screen = ResolvePositioningRoot();
            if (screen is null)
            {
                return false;
            }
            return IsPointInElement(FlyoutRoot, screen, pointInRoot);
        }

        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // When closed, the host reports no hit at all; when open, it is hit only inside
            // FlyoutRoot's bounds.
            if (!_flyoutOpen || FlyoutRoot is null)
            {
                return null;
            }

            if (!IsPointInElement(FlyoutRoot, this, hitTestParameters.HitPoint))
            {
                return null;
            }

            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }

        private static bool IsPointInElement(FrameworkElement element, FrameworkElement root, Point pointInRoot)
        {
            // A hidden or zero-sized element never contains a point.
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                return false;
            }

            try
            {
                // Maps the element's own rectangle into root coordinates, so it can be compared
                // with the pointer position.
                Rect bounds = element.TransformToAncestor(root).TransformBounds(
                    new Rect(default, element.RenderSize));
                return bounds.Contains(pointInRoot);
            }
            catch
            {
                // A transform failure, such as the element not being under the root, counts as
                // outside.
                return false;
            }
        }
    }
}
