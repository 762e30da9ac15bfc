using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace CalmeFen
{
    public partial class MeetingExplainWindow : Window, CalmeFen.Snipping.ISnippingOverlayHidTarget
    {
        // Model: the view for ONE conversation row — the question crop on top, the
        // AI reply underneath.
        private sealed class MeetingExplainTurn : INotifyPropertyChanged
        {
            private BitmapSource? _crop;
            private string _status = "";
            private string _body = "";
            private Visibility _dividerVisibility = Visibility.Collapsed;
            private Visibility _cropVisibility = Visibility.Collapsed;
            /// <summary>
            /// Left at the enum default, Visible; SetLoading sets it again before any turn is
            /// shown.
            /// </summary>
            private Visibility _statusVisibility;

            public event PropertyChangedEventHandler? PropertyChanged;

            // Images that came with the reply.
            public System.Collections.ObjectModel.ObservableCollection<BitmapSource> Images { get; } = new();

            // The question card's ink.
            public BitmapSource? Crop
            {
                get => _crop;
                private set { _crop = value; OnChanged(nameof(Crop)); }
            }
            public string Status
            {
                get => _status;
                // Null becomes "", so the bound TextBlock always gets a string.
                private set { _status = value ?? ""; OnChanged(nameof(Status)); }
            }
            public string Body
            {
                get => _body;
                private set { _body = value ?? ""; OnChanged(nameof(Body)); }
            }
            // The dashed rule above each turn.
            public Visibility DividerVisibility
            {
                get => _dividerVisibility;
                set { _dividerVisibility = value; OnChanged(nameof(DividerVisibility)); }
            }
            // The question crop's visibility, bound directly — Collapsed while the
            // card carries no crop.
            public Visibility CropVisibility
            {
                get => _cropVisibility;
                private set { _cropVisibility = value; OnChanged(nameof(CropVisibility)); }
            }
            public Visibility StatusVisibility
            {
                get => _statusVisibility;
                private set { _statusVisibility = value; OnChanged(nameof(StatusVisibility)); }
            }
            public bool IsPending { get; private set; } = true;

            // Attach the question crop when the turn begins, so the card shows
            // the ink while the answer is still pending.
            public void SetCrop(BitmapSource? crop)
            {
                Crop = crop;
                CropVisibility = crop == null ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// Clears any earlier answer and marks the turn pending again, so ApplyLanguage can
            /// re-stamp the loading text on a pending turn.
            /// </summary>
            public void SetLoading(string text)
            {
                Status = text;
                StatusVisibility = Visibility.Visible;
                Body = "";
                Images.Clear();
                IsPending = true;
            }

            /// <summary>
            /// Only the status line changes; any Body and Images already set stay visible beside
            /// the failure text.
            /// </summary>
            public void SetFailed(string text)
            {
                Status = text;
                StatusVisibility = Visibility.Visible;
                IsPending = false;
            }

            /// <summary>
            /// Whitespace-only text counts as no text. With neither text nor images the turn fails
            /// with failText; for example, ("  ", empty list) shows the fail status and no body.
            /// </summary>
            public void SetResult(string? text, IReadOnlyList<BitmapSource>? images, string failText)
            {
                bool hasText = !string.IsNullOrWhiteSpace(text);
                bool hasImages = images != null && images.Count > 0;
                Body = hasText ? text! : "";
                Images.Clear();
                if (hasImages)
                {
                    foreach (var img in images!)
                        Images.Add(img);
                }
                if (hasText || hasImages)
                {
                    StatusVisibility = Visibility.Collapsed;
                    IsPending = false;
                }
                else
                {
                    SetFailed(failText);
                }
            }

            private void OnChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private readonly ObservableCollection<MeetingExplainTurn> _turns = new();
        private MeetingExplainTurn? _current;   // the answer underway (retry targets it)
        private MeetingExplainTurn? _pinTurn;   // the revealed card the view hangs on
        /// <summary>
        /// Coalesces pin requests so that many size changes in one frame cost one dispatcher pass.
        /// </summary>
        private bool _pinQueued;
        private bool _keepPinned;
        /// <summary>
        /// Counts re-asks for a container that is not yet measured; capped at 12 and reset by
        /// BeginTurn or by a successful pin.
        /// </summary>
        private int _pinRetries;

        // View-pan gesture, read from the board's raw HID contact stream
        // (FeedHidPointer) rather than from mouse events on the window, so a
        // finger can pan the view as well as a pen.
        private int? _downId;
        private Point _downLocal = new Point();
        private bool _dragged;
        private Point _lastLocal = new Point();
        // Past this distance from the press the contact is a PAN.
        private const double SlopDip = 36.0;
        // Content-scroll gearing: each contact step is multiplied by this before
        // it moves the view.
        private const double ScrollGain = 3.0;

        public MeetingExplainWindow()
        {
            InitializeComponent();
            TurnsList.ItemsSource = _turns;
            // The pin's second trigger: the card's height settles AFTER load (the
            // answer grows it, the first layout pass may lag), and each
            // settling re-seats the card at the top edge.
            ContentScroll.SizeChanged += (_, _) => QueuePinToTop();
            IsVisibleChanged += OnExplainVisibleChanged;
            BottomToolbarControl.WireButton(CloseButton, CloseButton_Click);
            ClickGuard.AttachMeetingDialog(this, CloseButton);
            ApplyLanguage();
            // Always start with the system arrow — clears any leftover
            // process-global Mouse.OverrideCursor.
            RestoreMouseCursor();
        }

        /// <summary>Live-update the dialog's chrome text.</summary>
        public void ApplyLanguage()
        {
            Title = Localizer.GetString("meeting.explain.title");
            if (TitleText != null)
                TitleText.Text = Title;
            // Only a pending turn is re-stamped; a finished or failed card keeps what it shows.
            if (_current is { IsPending: true } pending)
                pending.SetLoading(Localizer.GetString("meeting.explain.loading"));
        }

        /// <summary>Open a new conversation row.  Earlier turns stay in place — the
        /// new row appends below, and the view's pin scrolls it up to the top
        /// edge.</summary>
        public void BeginTurn(BitmapSource? crop)
        {
            // This must run before _current is reassigned, or the old pending turn can no longer
            // be reached and stays on "loading" forever.
            FailPending(); // a turn still listening when the next one starts
            // The previous row stops being last: the edge above it becomes
            // a dashed rule.
            if (_current != null)
                _current.DividerVisibility = Visibility.Visible;
            // The new turn is last, so it has no rule above it until the next turn begins.
            var turn = new MeetingExplainTurn { DividerVisibility = Visibility.Collapsed };
            turn.SetCrop(crop); // ink first — the binding reads it at materialization
            turn.SetLoading(Localizer.GetString("meeting.explain.loading"));
            _turns.Add(turn);
            _current = turn;
            // Born at the bottom, the card rides up from the moment it exists.
            _pinTurn = turn;
            _keepPinned = true;
            _pinRetries = 0;
            QueuePinToTop();
        }

        /// <summary>Mark a still-pending turn as failed.</summary>
        public void FailPending()
        {
            if (_current is { IsPending: true } pending)
                pending.SetFailed(Localizer.GetString("meeting.explain.fail"));
        }

        public void SetFailed()
        {
            // With no turn yet, an empty one is created so the failure has a card to show on.
            if (_current == null) BeginTurn(null);
            _current!.SetFailed(Localizer.GetString("meeting.explain.fail"));
            RestoreMouseCursor();
        }

        public void SetResult(string? text, IReadOnlyList<BitmapSource>? images)
        {
            if (_current == null) BeginTurn(null);
            _current!.SetResult(text, images, Localizer.GetString("meeting.explain.fail"));
            RestoreMouseCursor();
            // Height changes (card images, longer text) re-seat through
            // ContentScroll.SizeChanged → QueuePinToTop
            QueuePinToTop();
        }

        public event EventHandler? HideRequested;
        public bool IsSnippingOverlayVisible => IsVisible;

        public void NotifyHostViewTransformChanged()
        {
            // Drops the tracked contact, because its stored local points were taken under the old
            // transform and would produce a jump on the next move.
            _downId = null;
            _dragged = false;
        }

        // The window's ENTIRE gesture vocabulary: press-drag-release pans the
        // turn area.  A newly pressed contact takes over the gesture; only the
        // tracked contact's release ends it.
        public void FeedHidPointer(int contactId, Point screenPoint, bool isPressed)
        {
            if (!IsVisible) return;
            Point local;
            // PointFromScreen throws when the window has no presentation source; that sample is
            // dropped.
            try { local = PointFromScreen(screenPoint); }
            catch { return; }

            if (isPressed)
            {
                if (_downId == contactId)
                {
                    // Measured from the previous sample rather than from the press, so each step
                    // scrolls only by new movement.
                    double dy = local.Y - _lastLocal.Y;
                    // Movement inside the slop never scrolls. Once past it, the contact stays a
                    // pan until it is released or replaced.
                    if (!_dragged && Distance(local, _downLocal) > SlopDip)
                        _dragged = true;
                    if (_dragged)
                    {
                        _keepPinned = false; // the reader took the view — stop yanking it back
                        // Negated so the content follows the finger. A 10 dip move upward (dy =
                        // -10) raises the offset by 30.
                        ScrollBy(-dy * ScrollGain);
                    }
                    _lastLocal = local;
                }
                else
                {
                    // Any other contact id restarts the gesture from its own press point.
                    _downId = contactId;
                    _downLocal = local;
                    _lastLocal = local;
                    _dragged = false;
                }
                return;
            }
            // A release from a contact that is not tracked is ignored.
            if (_downId == contactId)
                _downId = null;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RequestHide();
        }

        private void OnExplainVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                RestoreMouseCursor();
        }

        /// <summary>
        /// OverrideCursor is process-wide, so clearing it here affects every window.
        /// </summary>
        private static void RestoreMouseCursor()
        {
            try
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch
            {
                // Best effort — window still usable if the global override cannot be cleared.
            }
        }

        private void RequestHide()
        {
            HideRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Move the scroll view by dy dip, never above the top.</summary>
        private void ScrollBy(double dy)
        {
            if (ContentScroll == null) return;
            double offset = ContentScroll.VerticalOffset + dy;
            // Only the top is clamped here; the lower bound is left to the ScrollViewer.
            if (offset < 0) offset = 0;
            ContentScroll.ScrollToVerticalOffset(offset);
        }

        // Seat the revealed card at the view's TOP edge.  The spacer below the
        // list gives the last card room to scroll up that far.  A pan by the
        // reader cancels the pin; a new turn restores it.
        private void QueuePinToTop()
        {
            if (_pinQueued) return;
            _pinQueued = true;
            // Loaded priority runs after the pending layout pass, so the card's height is current.
            Dispatcher.BeginInvoke(new Action(ApplyPinToTop), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ApplyPinToTop()
        {
            // Cleared first, so a request raised during this pass queues another one.
            _pinQueued = false;
            // While the window is hidden the request is dropped, not deferred; a later size change
            // or turn queues it again.
            if (ContentScroll == null || BottomSpacer == null || !IsVisible) return;
            var turn = _pinTurn ?? _current;

            // A fresh container can read 0 height even after the explicit pass —
            // re-ask later, bounded so a missing container cannot spin the UI thread.
            TurnsList.UpdateLayout();
            ContentScroll.UpdateLayout();
            FrameworkElement? card = null;
            if (turn != null)
                card = TurnsList.ItemContainerGenerator.ContainerFromItem(turn) as FrameworkElement;
            if (card == null || card.ActualHeight <= 0)
            {
                // These retries bypass _pinQueued, so one may run alongside a normally queued
                // pass.
                if (turn != null && _pinRetries++ < 12)
                    Dispatcher.BeginInvoke(new Action(ApplyPinToTop), System.Windows.Threading.DispatcherPriority.ContextIdle);
                return;
            }
            _pinRetries = 0;

            card.UpdateLayout(); // fresh desired height — the pin's word
            double viewportH = ContentScroll.ViewportHeight;
            // ViewportHeight can still read 0 before the first measure; ActualHeight stands in.
            if (viewportH <= 1)
                viewportH = Math.Max(0, ContentScroll.ActualHeight);

            // The spacer fills the viewport below the card, and is never less than
            // half the viewport.
            double pad = Math.Max(Math.Max(0, viewportH - card.ActualHeight), viewportH * 0.5);
            // A 1 dip tolerance avoids a layout pass for sub-dip changes.
            if (Math.Abs(BottomSpacer.Height - pad) > 1)
            {
                BottomSpacer.Height = pad;
                // The extent must include the new spacer height, or the scroll below would be
                // clamped to the old extent.
                ContentScroll.UpdateLayout(); // new extent before the scroll below
            }

            // Re-seat the card's top at the view's top edge whenever it drifts.
            if (!_keepPinned) return;
            // The StackPanel is the scrolled content, so the card's Y inside it is the offset that
            // puts the card at the top.
            double cardTop = card.TranslatePoint(new Point(0, 0), (UIElement)BottomSpacer.Parent).Y;
            ContentScroll.ScrollToVerticalOffset(Math.Max(0, cardTop));
        }

        // Round the card's corners with a geometry clip that follows its size.
        private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not FrameworkElement card || card.ActualWidth <= 0 || card.ActualHeight <= 0)
                return;
            // The radius matches the Border's CornerRadius of 16.
            card.Clip = new RectangleGeometry(new Rect(card.RenderSize), 16, 16);
        }

        private static double Distance(Point a, Point b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Copy a System.Drawing.Bitmap into a frozen BitmapSource through its
        /// locked pixel data.
        /// </summary>
        internal static BitmapSource? FreezeFromGdiBitmap(Bitmap bmp)
        {
            if (bmp == null) return null;
            // Locking as Format32bppArgb converts other formats. Its in-memory byte order and
            // straight alpha match Bgra32 (not Pbgra32).
            var locked = bmp.LockBits(
                new Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The unlock in finally runs whether Create succeeds or throws.
            try
            {
                var source = BitmapSource.Create(
                    bmp.Width, bmp.Height, 96, 96,
                    PixelFormats.Bgra32, null,
                    locked.Scan0,
                    locked.Stride * bmp.Height, locked.Stride);
                // Frozen, so it can be used on a thread other than the one that created it.
                source.Freeze();
                return source;
            }
            catch
            {
                // Failure returns null, the same as null input.
                return null;
            }
            finally
            {
                bmp.UnlockBits(locked);
            }
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                // Escape only raises HideRequested; hiding or closing is up to the handler.
                RequestHide();
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
