/*
 * Builds borderless, translucent WPF dialog windows styled with brushes from the MeetingGlass.xaml
 * resource dictionary. CreateProgress and CreateResult both hand their content to
 * CreateCardWindow. That method stacks a shadow plate under a tinted card, which holds shine and
 * shade layers, a draggable title strip, the body and an optional footer button. Each caller then
 * styles its footer button and attaches a click guard. LabelBrush is resolved once and kept as a
 * frozen brush. The progress window refuses to close until canClose returns true, unless the user
 * cancels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalmeFen.Share;
using Color = System.Windows.Media.Color;

namespace CalmeFen
{
    /// <summary>
    /// Shared Meeting dialog host — Glass style: borderless WPF window with
    /// MeetingGlass.xaml brushes, custom content and a drop shadow.
    /// </summary>
    internal static class MeetingGlassDialog
    {
        /// <summary>
        /// Each call builds a new ResourceDictionary from the pack URI, so every card window and
        /// every TryBrush lookup loads its own copy.
        /// </summary>
        private static ResourceDictionary LoadResources() =>
            new()
            {
                Source = new Uri("pack://application:,,,/Meeting/MeetingGlass.xaml", UriKind.Absolute),
            };

        /// <summary>The meeting label brush from MeetingGlass.xaml, falling back
        /// to a dark gray when the resource cannot be read.</summary>
        public static Brush LabelBrush =>
            _labelBrush ??= AsSharedBrush(TryBrush("MeetingChipLabelBrush"))
                ?? AsSharedBrush(new SolidColorBrush(
                    Color.FromArgb(0xE0, 0x2A, 0x2E, 0x32)))!;

        /// <summary>
        /// Null until LabelBrush is first read; after that it holds the frozen resource brush or,
        /// when TryBrush yields null, the frozen gray fallback.
        /// </summary>
        private static Brush? _labelBrush;

        /// <summary>Borderless progress dialog — a message over an indeterminate
        /// bar, with an optional Cancel button.</summary>
        public static Window CreateProgress(
            Window owner,
            string title,
            Func<bool> canClose,
            string? statusText = null,
            Action? onCancel = null)
        {
            // The bar's glass style is applied only after the window exists, because it is looked
            // up through the window's merged resources.
            var progress = new ProgressBar { IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };

            // A null, empty or whitespace statusText falls back to the localized sharing message.
            var text = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(statusText)
                    ? Localizer.GetString("message.sharing")
                    : statusText,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Foreground = LabelBrush,
                Margin = new Thickness(0, 12, 0, 0),
            };

            var content = new StackPanel { Children = { progress, text } };

            // The Cancel button exists only when the host supplied a cancel action.
            Button? cancelButton = onCancel != null
                ? new Button { Content = Localizer.GetString("dialog.cancel") }
                : null;
            // Shared by the Closing handler and Pick: once set, the canClose check is skipped so
            // the cancel path can close the window.
            var userCancelled = false;
            var win = CreateCardWindow(owner, title, content, cancelButton);
            // If the style key is absent, the bar keeps its default look.
            if (win.TryFindResource("MeetingGlassProgressBarStyle") is Style progressBarStyle)
                progress.Style = progressBarStyle;
            // Any close, whether user or code, is cancelled while canClose returns false, so the
            // host must report completion before win.Close succeeds, except after a cancel.
            win.Closing += (_, e) =>
            {
                if (!userCancelled && !canClose())
                    e.Cancel = true;
            };
            if (cancelButton != null)
            {
                ApplyDialogButtonStyle(win, cancelButton);
                cancelButton.MinWidth = 88;
                // Both the button and Esc route through Pick. The userCancelled check makes repeat
                // presses do nothing, and each step swallows exceptions so a throwing onCancel
                // still lets the window close.
                void Pick()
                {
                    if (userCancelled) return;
                    userCancelled = true;
                    try { onCancel!(); }          // first: tell the host
                    catch (Exception) { }
                    try { win.Close(); }           // userCancelled lets Closing through
                    catch (Exception) { }
                }
                cancelButton.Click += (_, _) => Pick();
                // Esc cancels too.
                win.PreviewKeyDown += (_, e) =>
                {
                    // Other keys pass on unhandled. Without onCancel this handler is never
                    // attached, so Esc does not cancel at all.
                    if (e.Key != System.Windows.Input.Key.Escape) return;
                    e.Handled = true;
                    Pick();
                };
                ClickGuard.AttachMeetingDialog(win, cancelButton);
            }
            return win;
        }

        /// <summary>Result dialog with the content centered and an OK footer.</summary>
        public static Window CreateResult(
            Window owner,
            string title,
            UIElement body,
            Button okButton) =>
            CreateResult(owner, title, body, okButton, maxWidth: 460);

        /// <summary>Result dialog with an explicit width cap, optional title font
        /// size and optional title close button.</summary>
        public static Window CreateResult(
            Window owner,
            string title,
            UIElement body,
            Button okButton,
            double maxWidth,
            double titleFontSize = 0,
            Button? titleClose = null)
        {
            var win = CreateCardWindow(owner, title, body, okButton, maxWidth, titleFontSize, titleClose);
            // A null okButton yields a window with no footer, and styling and the click guard are
            // skipped.
            if (okButton != null)
            {
                ApplyDialogButtonStyle(win, okButton);
                ClickGuard.AttachMeetingDialog(win, okButton);
            }
            return win;
        }

        private static Window CreateCardWindow(
            Window owner,
            string title,
            UIElement body,
            Button? footerButton,
            double maxWidth = 460,
            double titleFontSize = 0,
            Button? titleClose = null)
        {
            // Brushes are read by key from this window's own dictionary, which is also merged into
            // the window's Resources below.
            var res = LoadResources();
            var textBrush = (Brush)res["MeetingChipIconBrush"];
            var cardTint = (Brush)res["MeetingChipTint"];
            var cardRim = (Brush)res["MeetingChipRim"];
            var glassShine = (Brush)res["MeetingGlassShine"];
            var glassShade = (Brush)res["MeetingGlassShade"];
            var shadowPlate = (Brush)res["MeetingGlassShadowPlate"];

            // A positive titleFontSize switches to compact title metrics: that font size, a top
            // margin of 16 instead of 20, and a close-button top margin of 12 instead of 16. The
            // 64-dip right margin leaves room for the close button.
            bool useTitleChrome = titleFontSize > 0;
            var titleBlock = new TextBlock
            {
                Text = title,
                FontSize = useTitleChrome ? titleFontSize : 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, useTitleChrome ? 16 : 20, titleClose == null ? 22 : 64, 0),
                IsHitTestVisible = false,
            };
            // Transparent backing behind the title makes the bar pressable/draggable;
            // the X sits beside it and keeps its own click.
            var titleRow = new Border
            {
                Background = Brushes.Transparent,
            };
            // titleRow and titleBlock share one cell. Because the text is not hit-testable,
            // presses land on titleRow, which is wired for dragging at the end of
            // CreateCardWindow.
            var titleGrid = new Grid { Children = { titleRow, titleBlock } };
            if (titleClose is { } closeButton)
            {
                closeButton.HorizontalAlignment = HorizontalAlignment.Right;
                closeButton.VerticalAlignment = VerticalAlignment.Top;
                closeButton.Margin = new Thickness(0, useTitleChrome ? 12 : 16, 12, 0);
                titleGrid.Children.Add(closeButton);
            }

            // The body sits in its own Border above the centered footer row, with 18 dip between
            // them.
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 18) };
            panel.Children.Add(new Border { Child = body });
            if (footerButton != null)
            {
                panel.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 0),
                    Children = { footerButton },
                });
            }

            // Shine and shade lie beneath the layout and are not hit-testable, so clicks pass to
            // the title and content.
            var surface = new Grid();
            surface.Children.Add(
                new Border
                {
                    CornerRadius = new CornerRadius(15),
                    Background = glassShine,
                    IsHitTestVisible = false,
                });
            surface.Children.Add(
                new Border
                {
                    CornerRadius = new CornerRadius(15),
                    Background = glassShade,
                    IsHitTestVisible = false,
                });
            var cardLayout = new DockPanel();
            // The title docks to the top, and panel, as the last child, fills the rest of the
            // DockPanel.
            DockPanel.SetDock(titleGrid, Dock.Top);
            cardLayout.Children.Add(titleGrid);
            cardLayout.Children.Add(panel);
            surface.Children.Add(cardLayout);

            // The inner card carries both the rounding and the background, so the
            // corners of the translucent window stay clear.
            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = cardTint,
                BorderBrush = cardRim,
                BorderThickness = new Thickness(1),
                MinWidth = 320,
                MaxWidth = maxWidth,
                SnapsToDevicePixels = true,
                Child = surface,
            };
            // Round corners with a clip rather than an opacity mask.
            card.SizeChanged += (_, _) =>
                ShareDialogChrome.ApplyRoundedClip(card, 16);

            // The shadow plate shares the card's grid cell and sits behind it, carrying the drop
            // shadow. Direction 270 with depth 5 throws the shadow 5 dip downward with a 16 blur.
            var shadowPlateBorder = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = shadowPlate,
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 5,
                    Direction = 270,
                    // #1A3030 base
                    Opacity = 0.42,
                    Color = Color.FromRgb(0x1A, 0x30, 0x30),
                },
            };

            // The 18-dip transparent margin gives the shadow room inside the window; SizeToContent
            // measures this host, so without it the blur would be cut at the window edge.
            var cardHost = new Border
            {
                Margin = new Thickness(18),
                Background = Brushes.Transparent,
                Child = new Grid
                {
                    Children = { shadowPlateBorder, card },
                },
            };

            // Title lives in the custom title strip above the card (not the OS caption bar).
            var win = new Window
            {
                Title = title,
                Owner = owner,
                FlowDirection = Localizer.UiFlowDirection,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Content = cardHost,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
                Resources = { MergedDictionaries = { res } },
            };
            // Dragging starts from the transparent title backing, since the OS caption bar is
            // hidden by WindowStyle.None.
            ShareDialogChrome.WireTitleBarDrag(win, titleRow);
            ShareDialogChrome.WireModalDialogCursorManagement(win);
            return win;
        }

        /// <summary>
        /// Buttons become non-focusable, 32 dip tall chips. Only string Content is rewrapped into a
        /// 13-pt TextBlock with the label brush; any other content is left as is.
        /// </summary>
        private static void ApplyDialogButtonStyle(Window win, Button button)
        {
            if (win.TryFindResource("MeetingGlassChipButtonStyle") is Style style)
                button.Style = style;

            button.MinWidth = 56;
            button.Height = 32;
            button.Padding = new Thickness(16, 4, 16, 4);
            button.Focusable = false;

            if (button.Content is string label)
            {
                // The window's merged resource is preferred; the cached LabelBrush covers a
                // missing key.
                var labelBrush = win.TryFindResource("MeetingChipLabelBrush") as Brush ?? LabelBrush;
                button.Content = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = labelBrush,
                };
            }
        }

        /// <summary>
        /// Any failure to load the dictionary or read the key yields null, which sends LabelBrush
        /// to its gray fallback.
        /// </summary>
        private static Brush? TryBrush(string key)
        {
            try
            {
                return LoadResources()[key] as Brush;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a frozen brush so one instance can be shared by every dialog. A null or
        /// non-Freezable input, or any failure while freezing, returns the input unchanged.
        /// </summary>
        private static Brush? AsSharedBrush(Brush? brush)
        {
            if (brush is not Freezable freezable)
                return brush;

            try
            {
                if (freezable.CanFreeze && !freezable.IsFrozen)
                    freezable.Freeze();
                return freezable.GetAsFrozen() as Brush ?? brush;
            }
            catch
            {
                return brush;
            }
        }

    }
}
