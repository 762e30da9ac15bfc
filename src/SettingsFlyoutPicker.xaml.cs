/*
 * A settings dropdown control: it holds a list of value/label items and a selected value, shows
 * the matching label on a trigger button, and hands the options list itself to a shared
 * SettingsFlyoutPickerHost. Setting FlyoutHost, loading and unloading register or unregister the
 * picker with that host. A click on the trigger asks the host to open, while mouse and touch
 * presses on the trigger close a list already open for this picker. When an option is chosen, the
 * host calls SetSelectedValueFromFlyout, which stores the value, refreshes the label and raises
 * SelectionChanged; IsInteractionAllowed gates these input paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalmeFen
{
    /// <summary>
    /// Touch-friendly dropdown for settings (attach device, display, etc.).
    /// Does not use a Popup: panels with opacity, RenderTransform, or drop shadows often
    /// show the cursor washed out over the dock.
    /// Register with SettingsFlyoutPickerHost. The host presents a lightweight Border overlay.
    /// </summary>
    public partial class SettingsFlyoutPicker : UserControl
    {
        /// <summary>
        /// Changing the host moves this picker's registration from the old host to the new one
        /// through OnFlyoutHostChanged.
        /// </summary>
        public static readonly DependencyProperty FlyoutHostProperty =
            DependencyProperty.Register(nameof(FlyoutHost), typeof(SettingsFlyoutPickerHost), typeof(SettingsFlyoutPicker),
                new PropertyMetadata(null, OnFlyoutHostChanged));

        /// <summary>
        /// Every change, whether from a binding or from the flyout, refreshes the trigger label
        /// through OnSelectedValueChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(SettingsFlyoutPicker),
                new PropertyMetadata(null, OnSelectedValueChanged));

        /// <summary>
        /// NaN means unset; the host uses this only when it is greater than zero, and otherwise
        /// makes the list at least 120 wide.
        /// </summary>
        public static readonly DependencyProperty TriggerMinWidthProperty =
            DependencyProperty.Register(nameof(TriggerMinWidth), typeof(double), typeof(SettingsFlyoutPicker),
                new PropertyMetadata(double.NaN));

        /// <summary>
        /// Chooses between the compact and touch trigger styles, and the host also reads it to pick
        /// the option button style and padding.
        /// </summary>
        public static readonly DependencyProperty UseCompactTriggerProperty =
            DependencyProperty.Register(nameof(UseCompactTrigger), typeof(bool), typeof(SettingsFlyoutPicker),
                new PropertyMetadata(false, OnUseCompactTriggerChanged));

        /// <summary>
        /// Starts empty, so the label lookup and the host's option building work before SetItems is
        /// called.
        /// </summary>
        private IReadOnlyList<SettingsFlyoutPickerItem> _items = Array.Empty<SettingsFlyoutPickerItem>();

        public SettingsFlyoutPicker()
        {
            InitializeComponent();
            // Preview handlers run before the button's Click, so they can close an open list and
            // mark the press handled.
            PickerTriggerButton.PreviewMouseLeftButtonDown += TriggerButton_PreviewMouseLeftButtonDown;
            PickerTriggerButton.PreviewTouchDown += TriggerButton_PreviewTouchDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public SettingsFlyoutPickerHost? FlyoutHost
        {
            get => (SettingsFlyoutPickerHost?)GetValue(FlyoutHostProperty);
            set => SetValue(FlyoutHostProperty, value);
        }

        public object? SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public double TriggerMinWidth
        {
            get => (double)GetValue(TriggerMinWidthProperty);
            set => SetValue(TriggerMinWidthProperty, value);
        }

        public bool UseCompactTrigger
        {
            get => (bool)GetValue(UseCompactTriggerProperty);
            set => SetValue(UseCompactTriggerProperty, value);
        }

        /// <summary>
        /// When set, the picker does not respond to input unless the parent TabControl
        /// <see cref="TabControl.SelectedIndex"/> equals this value. Used to reject
        /// stale taps queued while the main dock was visible before switching to settings.
        /// </summary>
        public int? RequiredTabIndex { get; set; }

        /// <summary>Tab control whose selected index gates input.</summary>
        public TabControl? TabControl { get; set; }

        /// <summary>Language picker uses a grid overlay for better touch targeting.</summary>
        public bool ShowOptionsInGrid { get; set; }

        public IReadOnlyList<SettingsFlyoutPickerItem> Items => _items;

        public Button TriggerButton => PickerTriggerButton;

        public event EventHandler<SettingsFlyoutPickerSelectionChangedEventArgs>? SelectionChanged;

        public void SetItems(IEnumerable<SettingsFlyoutPickerItem> items)
        {
            // Null input becomes an empty list; the host reads Items only when it builds the
            // options, so new items appear the next time the list opens.
            _items = items?.ToList() ?? new List<SettingsFlyoutPickerItem>();
            UpdateTriggerText();
        }

        public bool IsInteractionAllowed()
        {
            // Input is refused unless the bound TabControl exists and shows exactly the required
            // tab.
            if (RequiredTabIndex.HasValue)
            {
                if (TabControl == null || TabControl.SelectedIndex != RequiredTabIndex.Value)
                    return false;
            }

            // Visibility checks only the button's own setting, while IsVisible is also false when
            // an ancestor is hidden.
            if (TriggerButton.Visibility != Visibility.Visible || !TriggerButton.IsVisible)
                return false;

            // A zero size means the button has no layout yet, so there is nothing to anchor the
            // list to.
            if (TriggerButton.ActualWidth <= 0 || TriggerButton.ActualHeight <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Uses object.Equals, so equal boxed values such as two ints holding 3 count as selected,
        /// not only the same reference.
        /// </summary>
        internal bool IsValueSelected(object? value) => Equals(SelectedValue, value);

        internal void SetSelectedValueFromFlyout(object? newValue, object? oldValue)
        {
            // The old value comes from the caller because SelectedValue is overwritten here; the
            // label is updated before handlers run, so they already see the new text.
            SelectedValue = newValue;
            UpdateTriggerText();
            SelectionChanged?.Invoke(this, new SettingsFlyoutPickerSelectionChangedEventArgs(oldValue, newValue));
        }

        private static void OnFlyoutHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SettingsFlyoutPicker picker)
                return;

            // Unregistering also closes the old host's list if it belonged to this picker.
            if (e.OldValue is SettingsFlyoutPickerHost oldHost)
                oldHost.UnregisterPicker(picker);

            if (e.NewValue is SettingsFlyoutPickerHost newHost)
                newHost.RegisterPicker(picker);
        }

        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SettingsFlyoutPicker picker)
                picker.UpdateTriggerText();
        }

        private static void OnUseCompactTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SettingsFlyoutPicker picker)
                picker.ApplyTriggerStyle();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTriggerStyle();
            // Registers again on every load because unloading removed it; the host ignores
            // duplicates, so this and OnFlyoutHostChanged never add the picker twice.
            FlyoutHost?.RegisterPicker(this);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            FlyoutHost?.UnregisterPicker(this);
        }

        private void TriggerButton_Click(object sender, RoutedEventArgs e)
        {
            if (FlyoutHost == null)
                return;
            // When input is refused, any open list is closed instead of a new one opening.
            if (!IsInteractionAllowed())
            {
                FlyoutHost.Close();
                return;
            }
            // Open closes a flyout already open for this picker. A pen tap on the trigger gets here,
            // because the mouse and touch preview handlers close it on the press.
            FlyoutHost.Open(this);
        }

        /// <summary>
        /// Close dropdown when tapping the same control again.
        /// </summary>
        private void TriggerButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse event promoted from a pen carries a StylusDevice; returning here leaves pen
            // presses to the Click path.
            if (e.StylusDevice != null)
                return;

            TryCloseFlyoutFromTrigger(e);
        }

        private void TriggerButton_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            TryCloseFlyoutFromTrigger(e);
        }

        /// <summary>
        /// Acts only while this picker's own list is open; marking the press handled keeps the
        /// button from completing it, so no Click follows to reopen the list.
        /// </summary>
        private void TryCloseFlyoutFromTrigger(RoutedEventArgs e)
        {
            if (FlyoutHost == null || !IsInteractionAllowed())
                return;
            if (!FlyoutHost.IsOpenFor(this))
                return;

            FlyoutHost.Close();
            e.Handled = true;
        }

        private void UpdateTriggerText()
        {
            // Guards calls that arrive before the named elements exist, such as a SelectedValue
            // set while XAML is still being loaded.
            if (TriggerText == null)
                return;

            // Example: with items (1, "Low") and (2, "High") and SelectedValue 2 the trigger shows
            // "High"; with no match it shows an empty label.
            var selected = _items.FirstOrDefault(i => Equals(i.Value, SelectedValue));
            TriggerText.Text = selected?.Label ?? string.Empty;
        }

        private void ApplyTriggerStyle()
        {
            if (PickerTriggerButton == null || TriggerText == null)
                return;

            // FindResource throws if the style key is missing. Compact gives 13 text, a 10 chevron
            // and a 4 left margin; touch gives 14, 12 and 8.
            var buttonStyleKey = UseCompactTrigger ? "FlyoutPickerCompactTriggerButtonStyle" : "FlyoutPickerTouchTriggerButtonStyle";
            PickerTriggerButton.Style = (Style)FindResource(buttonStyleKey);
            TriggerText.FontSize = UseCompactTrigger ? 13 : 14;
            if (TriggerChevron != null)
            {
                TriggerChevron.FontSize = UseCompactTrigger ? 10 : 12;
                TriggerChevron.Margin = UseCompactTrigger ? new Thickness(4, 0, 0, 0) : new Thickness(8, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// One option: Value is matched with Equals against the picker's SelectedValue and stored in
    /// the option button's Tag, and Label is shown on both the trigger and the option button.
    /// </summary>
    public sealed class SettingsFlyoutPickerItem
    {
        public SettingsFlyoutPickerItem(object value, string label, bool isEnabled = true)
        {
            Value = value;
            Label = label;
            IsEnabled = isEnabled;
        }

        public object Value { get; }
        public string Label { get; }
        public bool IsEnabled { get; }
    }
}
