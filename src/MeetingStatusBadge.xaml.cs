/*
 * A status chip that shows a glyph, a label, an optional page-token button and a Bluetooth or
 * Wi-Fi indicator. Apply sets the content on each update. IsPlain strips the capsule chrome, and
 * IsClickable turns the hit button on or off. Hit testing depends on both IsClickable and whether
 * the token button is showing. For that reason it is recomputed after every Apply and every
 * IsClickable change. Two internal accessors give other code in the assembly the named buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalmeFen;
using CalmeFen.HidDevice;

namespace CalmeFen;

public partial class MeetingStatusBadge : UserControl
{
    /// <summary>
    /// Only a change to true has an effect, because ApplyPlainChrome returns when IsPlain is false.
    /// Setting it back to false leaves the plain look in place.
    /// </summary>
    public static readonly DependencyProperty IsPlainProperty =
        DependencyProperty.Register(nameof(IsPlain), typeof(bool), typeof(MeetingStatusBadge),
            new PropertyMetadata(false, OnIsPlainChanged));

    public static readonly DependencyProperty IsClickableProperty =
        DependencyProperty.Register(nameof(IsClickable), typeof(bool), typeof(MeetingStatusBadge),
            new PropertyMetadata(false, OnIsClickableChanged));

    public MeetingStatusBadge()
    {
        InitializeComponent();
        // The default false never fires the change callback, so the hit button has to be synced
        // here. Otherwise it would keep its XAML state.
        UpdateClickable();
    }

    public bool IsPlain
    {
        get => (bool)GetValue(IsPlainProperty);
        set => SetValue(IsPlainProperty, value);
    }

    public bool IsClickable
    {
        get => (bool)GetValue(IsClickableProperty);
        set => SetValue(IsClickableProperty, value);
    }

    internal System.Windows.Controls.Button HitButtonControl => HitButton;

    internal System.Windows.Controls.Button PageTokenButtonControl => PageTokenButton;

    internal void Apply(bool visible, string text, bool showSignalBars, bool isWifi, int? rssiDbm,
        string? miniKind = null, string? trailingSpaceSmallText = null)
    {
        Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // A hidden badge returns at once and keeps its previous icon, label, token and hit-test
        // state.
        if (!visible) return;

        if (IconText is not null)
            IconText.Icon = string.IsNullOrEmpty(miniKind) ? "pen" : miniKind;

        if (LabelText is not null)
        {
            LabelText.Text = text;
            LabelText.Visibility = System.Windows.Visibility.Visible;
        }

        if (PageTokenButton is not null)
        {
            // The token button shows only when there is non-empty text. The old token text stays
            // when the button is hidden.
            bool showToken = !string.IsNullOrEmpty(trailingSpaceSmallText);
            PageTokenButton.Visibility = showToken ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (showToken && PageTokenText is not null)
                PageTokenText.Text = trailingSpaceSmallText!;
        }

        // SyncHitTesting must run after the token visibility above, because it reads
        // PageTokenButton.Visibility.
        SetWirelessIconsVisible(showSignalBars, isWifi, rssiDbm);
        SyncHitTesting();
    }

    private static void OnIsPlainChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MeetingStatusBadge badge)
            badge.ApplyPlainChrome();
    }

    private void ApplyPlainChrome()
    {
        if (!IsPlain) return;

        if (CapsuleShadow is not null)
            CapsuleShadow.Visibility = System.Windows.Visibility.Collapsed;

        if (CapsulePlate is not null)
        {
            CapsulePlate.Background = System.Windows.Media.Brushes.Transparent;
            CapsulePlate.BorderThickness = new Thickness(0);
            CapsulePlate.Padding = new Thickness(0, 2, 0, 2);
        }

        if (IconChrome is not null)
            IconChrome.Visibility = System.Windows.Visibility.Collapsed;

        if (IconHost is not null)
        {
            IconHost.Width = 18;
            IconHost.Height = 18;
            IconHost.Margin = new Thickness(0, 0, 8, 0);
        }

        if (IconText is not null)
            IconText.FontSize = 16;

        if (LabelText is not null)
        {
            LabelText.FontSize = 15;
            LabelText.FontWeight = FontWeights.Normal;
        }
    }

    private static void OnIsClickableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MeetingStatusBadge badge)
            badge.UpdateClickable();
    }

    private void UpdateClickable()
    {
        SyncHitTesting();
    }

    private void SyncHitTesting()
    {
        // When the badge is clickable, the whole badge and the hit button take input. When it is
        // not, the badge and the plate take input only while the token is visible, so the token
        // stays clickable. With no token, clicks fall through.
        bool clickable = IsClickable;
        if (HitButton is not null)
        {
            HitButton.IsHitTestVisible = clickable;
            HitButton.IsEnabled = clickable;
            HitButton.Visibility = clickable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        Cursor = clickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;

        bool tokenVisible = PageTokenButton is not null && PageTokenButton.Visibility == System.Windows.Visibility.Visible;
        // The plate's hit testing is changed only in the non-clickable case. When clickable, it
        // keeps whatever value was set last.
        if (CapsulePlate is not null && !clickable)
            CapsulePlate.IsHitTestVisible = tokenVisible;
        IsHitTestVisible = clickable || tokenVisible;
    }

    private void SetWirelessIconsVisible(bool visible, bool isWifi, int? rssiDbm)
    {
        // Uses the themed resource brush when one is found. Otherwise it uses a fixed fallback
        // colour.
        Brush iconBrush = TryFindResource("MeetingChipIconBrush") as Brush
                          ?? new SolidColorBrush(Color.FromRgb(0x2A, 0x2E, 0x32));

        if (BluetoothIcon is not null)
        {
            if (!visible)
            {
                BluetoothIcon.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (isWifi)
            {
                BluetoothIcon.Icon = BleXsGattConstants.RssiToWifiGlyph(rssiDbm);
                // The RSSI-based brush may be null, and then the theme brush is used. The Wi-Fi
                // glyph is nudged up 3 units. Only the Bluetooth branch clears the tooltip.
                BluetoothIcon.Foreground = BleXsGattConstants.WifiRssiBrush(rssiDbm) ?? iconBrush;
                BluetoothIcon.Margin = new Thickness(10, -3, 0, 1);
                BluetoothIcon.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BluetoothIcon.Icon = "bluetooth";
                BluetoothIcon.Foreground = iconBrush;
                BluetoothIcon.Margin = new Thickness(10, 0, 0, 0);
                BluetoothIcon.ToolTip = null;
                BluetoothIcon.Visibility = System.Windows.Visibility.Visible;
            }
        }

        if (SignalIcon is null) return;
        // Signal bars are shown only for Bluetooth. Wi-Fi strength is carried by the glyph above.
        if (!visible || isWifi)
        {
            SignalIcon.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        SignalIcon.Visibility = System.Windows.Visibility.Visible;
        string glyph = BleXsGattConstants.RssiToSignalGlyph(rssiDbm);
        // The glyph is assigned only when the ordinal text differs, which avoids setting the same
        // icon again on every Apply.
        if (!string.Equals(SignalIcon.Icon, glyph, StringComparison.Ordinal))
            SignalIcon.Icon = glyph;
    }
}
