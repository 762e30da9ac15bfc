using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace CalmeFen;

/// <summary>
/// The "collect" flight of a saved page: a borderless see-through window over its owner that shows
/// a snapshot of the page where it was written, then flies and shrinks it onto the page's
/// thumbnail in the page preview, and closes. All rectangles are screen DIP.
/// </summary>
internal sealed class PageCollectFlyer : Window
{
    /// <summary>Length of the flight.</summary>
    public static readonly TimeSpan FlightDuration = TimeSpan.FromMilliseconds(420);

    private readonly Image _image;
    private Rect _window;
    private bool _closed;
    private bool _flying;
    private int _flight;

    public PageCollectFlyer(BitmapSource shot)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        LandingSize = new Size(shot.Width, shot.Height);
        _image = new Image { Source = shot, Stretch = Stretch.Fill };
        var canvas = new Canvas { IsHitTestVisible = false };
        canvas.Children.Add(_image);
        Content = canvas;
        Closed += (_, _) => _closed = true;
    }

    /// <summary>The snapshot's own size; the preview fits its landing box to this aspect.</summary>
    public Size LandingSize { get; }

    public bool IsOpen => !_closed;

    /// <summary>Covers <paramref name="windowScreenDip"/> and shows the snapshot at <paramref name="startScreenDip"/>.</summary>
    public void ShowOver(Rect windowScreenDip, Rect startScreenDip)
    {
        _window = windowScreenDip;
        Left = windowScreenDip.Left;
        Top = windowScreenDip.Top;
        Width = windowScreenDip.Width;
        Height = windowScreenDip.Height;
        Place(startScreenDip);
        Show();
    }

    /// <summary>
    /// Starts the flight to <paramref name="targetScreenDip"/>, or turns a flight under way toward
    /// it. False when the flyer is closed or the target is empty.
    /// </summary>
    public bool UpdateTarget(Rect targetScreenDip)
    {
        if (_closed || targetScreenDip.IsEmpty || targetScreenDip.Width < 1 || targetScreenDip.Height < 1)
            return false;
        FlyTo(targetScreenDip, null, null);
        return true;
    }

    /// <summary>
    /// Flies the snapshot onto <paramref name="endScreenDip"/> and closes; then
    /// <paramref name="onLanded"/> runs. <paramref name="onAborted"/> runs instead when the flyer
    /// was closed or cancelled before it landed.
    /// </summary>
    public void FlyTo(Rect endScreenDip, Action? onLanded, Action? onAborted)
    {
        if (_closed)
        {
            onAborted?.Invoke();
            return;
        }

        _flying = true;
        var flight = ++_flight;
        var duration = new Duration(FlightDuration);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var end = ToLocal(endScreenDip);
        // Animations start from the current animated values, so a new target bends the flight.
        Animate(Canvas.LeftProperty, end.Left);
        Animate(Canvas.TopProperty, end.Top);
        Animate(WidthProperty, end.Width);
        var last = Animate(HeightProperty, end.Height);
        last.Completed += (_, _) =>
        {
            // A later FlyTo took over this flight.
            if (flight != _flight)
                return;
            if (!_flying || _closed)
            {
                onAborted?.Invoke();
                return;
            }

            _flying = false;
            Close();
            onLanded?.Invoke();
        };
        _image.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, duration) { EasingFunction = ease });

        AnimationClock Animate(DependencyProperty property, double to)
        {
            var clock = new DoubleAnimation(to, duration) { EasingFunction = ease }.CreateClock();
            _image.ApplyAnimationClock(property, clock);
            return clock;
        }
    }

    /// <summary>Stops any flight and closes without landing.</summary>
    public void Cancel()
    {
        _flying = false;
        if (!_closed)
            Close();
    }

    private void Place(Rect screenDip)
    {
        var local = ToLocal(screenDip);
        Canvas.SetLeft(_image, local.Left);
        Canvas.SetTop(_image, local.Top);
        _image.Width = local.Width;
        _image.Height = local.Height;
    }

    private Rect ToLocal(Rect screenDip) =>
        new(screenDip.Left - _window.Left, screenDip.Top - _window.Top, screenDip.Width, screenDip.Height);
}
