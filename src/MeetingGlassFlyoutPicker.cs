/*
 * Shows a trigger button labelled with the item whose value equals SelectedValue, and drives a
 * shared flyout host. Setting FlyoutHost, or loading, registers the picker with the host, and
 * unloading unregisters it. A click on the trigger toggles the flyout through the host. The host
 * calls SetSelectedValueFromFlyout when a different item is chosen, which raises SelectionChanged.
 * Press events on the trigger close an already open flyout early and set a flag, so the Click that
 * ends the same press is swallowed instead of reopening it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace CalmeFen
{
    public partial class MeetingGlassFlyoutPicker : UserControl
    {
        /// <summary>
        /// Changing the host moves this picker's registration from the old host to the new one,
        /// through OnFlyoutHostChanged.
        /// </summary>
        public static readonly DependencyProperty FlyoutHostProperty =
            DependencyProperty.Register(nameof(FlyoutHost), typeof(MeetingGlassFlyoutHost), typeof(MeetingGlassFlyoutPicker),
                new PropertyMetadata(null, OnFlyoutHostChanged));

        /// <summary>
        /// Compared with Equals against item values; each change refreshes the trigger text.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(MeetingGlassFlyoutPicker),
                new PropertyMetadata(null, OnSelectedValueChanged));

        /// <summary>
        /// Starts empty; SetItems replaces it with a new list.
        /// </summary>
        private IReadOnlyList<SettingsFlyoutPickerItem> _items = Array.Empty<SettingsFlyoutPickerItem>();
        /// <summary>
        /// Guards the trigger wiring, because Loaded can fire more than once.
        /// </summary>
        private bool _triggerWired;
        /// <summary>
        /// When set, the next TriggerButton_Click clears it and does nothing else. It is set by
        /// TryCloseFlyoutFromTrigger and by the host when a release over the trigger closes the
        /// flyout.
        /// </summary>
        private bool _suppressNextTriggerClick;

        public MeetingGlassFlyoutHost? FlyoutHost
        {
            get => (MeetingGlassFlyoutHost?)GetValue(FlyoutHostProperty);
            set => SetValue(FlyoutHostProperty, value);
        }

        public object? SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        /// <summary>
        /// Plain property that the host reads when building and positioning options, so a change
        /// takes effect on the next open.
        /// </summary>
        public bool ShowOptionsInGrid { get; set; }

        public IReadOnlyList<SettingsFlyoutPickerItem> Items => _items;

        public Button TriggerButton => PickerTriggerButton;

        public event EventHandler<SettingsFlyoutPickerSelectionChangedEventArgs>? SelectionChanged;
        public MeetingGlassFlyoutPicker()
        {
            InitializeComponent();
            PickerTriggerButton.PreviewMouseLeftButtonDown += TriggerButton_PreviewMouseLeftButtonDown;
            PickerTriggerButton.PreviewTouchDown += TriggerButton_PreviewTouchDown;
            PickerTriggerButton.PreviewStylusDown += TriggerButton_PreviewStylusDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        public void SetItems(IEnumerable<SettingsFlyoutPickerItem> items)
        {
            // Null input gives an empty list; ToList copies the sequence, so later changes to the
            // source are not seen.
            _items = items?.ToList() ?? new List<SettingsFlyoutPickerItem>();
            UpdateTriggerText();
        }

        /// <summary>
        /// True when the trigger can receive taps (visible, laid out, not inside a collapsed tab).
        /// Uses ActualWidth/Height — pickers in collapsed tabs report zero even when Visibility=Visible.
        /// </summary>
        public bool IsInteractionAllowed()
        {
            if (TriggerButton.Visibility != Visibility.Visible || !TriggerButton.IsVisible)
            {
                return false;
            }

            return TriggerButton.ActualWidth > 0 && TriggerButton.ActualHeight > 0;
        }

        internal void SuppressNextTriggerClick() => _suppressNextTriggerClick = true;

        internal bool IsValueSelected(object? value) => Equals(SelectedValue, value);

        internal void SetSelectedValueFromFlyout(object? newValue, object? oldValue)
        {
            SelectedValue = newValue;
            UpdateTriggerText();
            // SelectionChanged carries the old value that the host read before the change.
            SelectionChanged?.Invoke(this, new SettingsFlyoutPickerSelectionChangedEventArgs(oldValue, newValue));
        }

        private static void OnFlyoutHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not MeetingGlassFlyoutPicker picker)
            {
                return;
            }

            // RegisterPicker ignores duplicates, so registering again on Loaded does not add a
            // second entry.
            if (e.OldValue is MeetingGlassFlyoutHost oldHost)
            {
                oldHost.UnregisterPicker(picker);
            }

            if (e.NewValue is MeetingGlassFlyoutHost newHost)
            {
                newHost.RegisterPicker(picker);
            }
        }

        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MeetingGlassFlyoutPicker picker)
            {
                picker.UpdateTriggerText();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_triggerWired)
            {
                _triggerWired = true;
                BottomToolbarControl.WireButton(PickerTriggerButton, TriggerButton_Click);
            }

            // Registers again on each load, because Unloaded removes the picker.
            FlyoutHost?.RegisterPicker(this);
            UpdateTriggerText();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unregistering closes the flyout if this picker owns it.
            FlyoutHost?.UnregisterPicker(this);
        }

        private void TriggerButton_Click(object sender, RoutedEventArgs e)
        {
            // Swallows exactly one click after a close triggered by a press.
            if (_suppressNextTriggerClick)
            {
                _suppressNextTriggerClick = false;
                return;
            }

            if (FlyoutHost is null)
            {
                return;
            }

            // A hidden or zero-sized trigger closes any open flyout instead of opening one.
            if (!IsInteractionAllowed())
            {
                FlyoutHost.Close();
                return;
            }

            if (FlyoutHost.IsOpenFor(this))
            {
                FlyoutHost.Close();
                return;
            }

            FlyoutHost.Open(this);
        }

        private void TriggerButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from stylus or touch have StylusDevice set, and they are
            // skipped here.
            if (e.StylusDevice is not null)
            {
                return;
            }

            if (!TryCloseFlyoutFromTrigger(e))
            {
                // A press that does not close the flyout clears any leftover suppression, so the
                // click that follows is not swallowed by mistake.
                _suppressNextTriggerClick = false;
            }
        }

        private void TriggerButton_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (!TryCloseFlyoutFromTrigger(e))
            {
                _suppressNextTriggerClick = false;
            }
        }

        private void TriggerButton_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // Only stylus presses from touch tablets go on to the close check.
            if (e.StylusDevice is not { TabletDevice.Type: TabletDeviceType.Touch })
            {
                return;
            }

            if (!TryCloseFlyoutFromTrigger(e))
            {
                _suppressNextTriggerClick = false;
            }
        }

        private bool TryCloseFlyoutFromTrigger(RoutedEventArgs e)
        {
            if (FlyoutHost is null || !IsInteractionAllowed())
            {
                return false;
            }

            if (!FlyoutHost.IsOpenFor(this))
            {
                return false;
            }

            // Closes on the press itself, marks the event handled and arms suppression, so the
            // click at the end of the same press does not reopen the flyout.
            FlyoutHost.Close();
            _suppressNextTriggerClick = true;
            e.Handled = true;
            return true;
        }

        private void UpdateTriggerText()
        {
            // TriggerText is null until InitializeComponent has run, and OnSelectedValueChanged
            // can call this method earlier.
            if (TriggerText is null)
            {
                return;
            }

            // When no item value equals SelectedValue, the trigger shows empty text.
            SettingsFlyoutPickerItem? match = _items.FirstOrDefault(i => Equals(i.Value, SelectedValue));
            TriggerText.Text = match?.Label ?? string.Empty;
        }
    }
}
