/*
 * Adapts MainWindow to the chrome interfaces used by the selection, image upload and share flows,
 * and exports the board pages to a PDF. The selection chrome marks the palette swatches whose
 * colour is close to a given colour. The upload and share chromes forward each call to the window,
 * covering the AI answer window, prompts, modal dialogs, QR display and the share folder.
 * ExportToPdfAsync stores the displayed pages, sizes one bitmap from the board host, renders each
 * page through RenderPageForPdf, and then writes the file on the thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

using WinFormsApp = System.Windows.Forms.Application;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace CalmeFen
{
    public partial class MainWindow : Window
    {
        private sealed partial class SelectionChrome : Selection.ISelectionChrome
        {
            /// <summary>
            /// Shows the check mark on each swatch whose colour lies within a squared RGB distance
            /// below 400 of currentColor and hides the others, so more than one swatch can be
            /// marked at once.
            /// </summary>
            public void HighlightSelectionColor(System.Windows.Media.Color currentColor)
            {
                // Both arrays are built on the first call and cached. They are paired by index, so
                // a swatch and its check must sit at the same position in each list.
                _colorButtons ??= new[] {
                        _w.SelColorWhite, _w.SelColorRed, _w.SelColorBlack, _w.SelColorOrange,
                        _w.SelColorYellow, _w.SelColorDarkBlue, _w.SelColorBlue, _w.SelColorDarkGreen,
                        _w.SelColorLightGreen, _w.SelColorPink, _w.SelColorTeal, _w.SelColorGray };
                _colorChecks ??= new[] {
                        _w.SelCheckWhite, _w.SelCheckRed, _w.SelCheckBlack, _w.SelCheckOrange,
                        _w.SelCheckYellow, _w.SelCheckDarkBlue, _w.SelCheckBlue, _w.SelCheckDarkGreen,
                        _w.SelCheckLightGreen, _w.SelCheckPink, _w.SelCheckTeal, _w.SelCheckGray };
                for (int i = 0; i < _colorButtons.Length; i++)
                {
                    var btn = _colorButtons[i];
                    // Guards against the check array being shorter than the button array.
                    var check = i < _colorChecks.Length ? _colorChecks[i] : null;
                    // A skipped swatch (null, without a check, or with a non-solid background)
                    // keeps its check visibility unchanged.
                    if (btn == null || check == null ||
                        btn.Background is not SolidColorBrush brush) continue;
                    var c = brush.Color;
                    int dr = c.R - currentColor.R;
                    int dg = c.G - currentColor.G;
                    int db = c.B - currentColor.B;
                    // The squared distance avoids a square root, and 400 equals a radius of 20.
                    // For a swatch (255,0,0) against (250,10,5): 25+100+25=150, so it matches. A
                    // difference of exactly 20 on one channel gives 400, which does not match.
                    bool match = dr * dr + dg * dg + db * db < 400;
                    check.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Holds only the window reference and forwards each upload interface member to MainWindow.
        /// </summary>
        private sealed class ImageUploadChrome : Share.IImageUploadChrome
        {
            private readonly MainWindow _w;
            public ImageUploadChrome(MainWindow w) => _w = w;

            public System.Windows.Window Owner => _w;
            public System.Windows.Threading.Dispatcher Dispatcher => _w.Dispatcher;

            /// <summary>
            /// Accepts a drop only when the ink canvas exists and has been laid out to at least
            /// 1×1.
            /// </summary>
            public bool CanAcceptCanvasDrop() =>
                _w.MainInkCanvas is { } c && c.ActualWidth >= 1 && c.ActualHeight >= 1;

            /// <summary>
            /// Sets the window's upload placement counter back to zero.
            /// </summary>
            public void ResetPlacementSerial() => _w._uploadPlacementSerial = 0;

            public bool InsertImage(byte[] data) =>
                _w.InsertTransferredImage(data);

            public bool InsertText(string text) => _w.InsertTransferredText(text);

            public string? GetShareFolderPath() => _w.GetEffectiveShareFolderPath();

            public void EndYieldZOrder() => _w.EndYieldZOrderToDoubaoPartner();

            public bool SuspendAi() => _w.SuspendAiAnswerWindowForModal();

            public void ResumeAi(bool restore) => _w.ResumeAiAnswerWindowAfterModal(restore);

            public void ShowPrompt(string message, string title, System.Windows.MessageBoxButton button,
                System.Windows.MessageBoxImage image,
                Prompt.PromptVisualTone tone = Prompt.PromptVisualTone.Standard) =>
                _w.ShowAppPromptCooperatingWithAiAnswer(message, title, button, image, tone);

            /// <summary>
            /// Shows an information prompt in the success tone, with the upload title and an
            /// open-folder action label, and returns the result of AppPrompt.ShowActionOk.
            /// </summary>
            public bool ShowActionOk(string message) => Prompt.AppPrompt.ShowActionOk(
                _w, message, Localizer.GetString("upload.title"), Localizer.GetString("upload.open_folder"),
                System.Windows.MessageBoxImage.Information, Prompt.PromptVisualTone.Success);

            public void ShowModal(System.Windows.Window dialog) =>
                _w.ShowModalDialogCooperatingWithAiAnswer(dialog);

            public bool IsUploadQrVisible => _w.IsUploadQrVisible;
            public void ShowUploadQr(System.Windows.Media.Imaging.BitmapSource qr) => _w.ShowUploadQr(qr);
            public void HideUploadQr() => _w.HideUploadQr();
        }

        /// <summary>
        /// Forwards the share flow interface to MainWindow and adds two dark grey brushes for
        /// result dialog text.
        /// </summary>
        private sealed class ShareFlowChrome : Share.IShareFlowChrome
        {
            private readonly MainWindow _w;

            /// <summary>
            /// Each brush is created once per chrome instance and reused by every result window.
            /// </summary>
            public Brush ShareResultHintForeground { get; } = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22));

            public Brush ShareResultPathForeground { get; } = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33));

            public ShareFlowChrome(MainWindow w) => _w = w;

            public System.Windows.Window Owner => _w;

            public System.Windows.Window CreateShareProgressWindow(
                string title, Func<bool> canClose, Action? onCancel = null) =>
                Share.ShareDialogChrome.CreateShareProgressWindow(Owner, title, canClose, onCancel, null);

            /// <summary>
            /// Always reports success once the QR has been handed to the window's corner display.
            /// </summary>
            public bool TryShowCornerShareQr(BitmapSource qr, string modeLabel)
            {
                _w.ShowClassroomShareQr(qr, modeLabel);
                return true;
            }

            /// <summary>
            /// Applies the accent style to the OK button, then builds the dialog with that button
            /// as its only action.
            /// </summary>
            public System.Windows.Window CreateShareResultWindow(string title, UIElement body, Button okButton)
            {
                Share.ShareDialogChrome.TryApplyButtonStyle(okButton, "AccentButtonStyle");
                return Share.ShareDialogChrome.CreateThresholdStyleDialogWindow(Owner, title, body, new[] { okButton });
            }

            public bool AllowSystemTouch => _w._allowSystemTouch;
            public bool IsDesktopMode => _w._isInDesktopMode;
            public void RestoreFromDesktopMode() => _w.RestoreFromDesktopMode();
            public Share.ShareMode ShareMode => _w._shareMode;
            public string? GetShareFolderPath() => _w.GetEffectiveShareFolderPath();
            public Task ExportPdfAsync(string path) => _w.ExportToPdfAsync(path);
            public void EndYieldZOrder() => _w.EndYieldZOrderToDoubaoPartner();
            public bool SuspendAi() => _w.SuspendAiAnswerWindowForModal();
            public void ResumeAi(bool restore) => _w.ResumeAiAnswerWindowAfterModal(restore);

            public void ShowPrompt(string message, string title, System.Windows.MessageBoxButton button,
                System.Windows.MessageBoxImage image,
                Prompt.PromptVisualTone tone = Prompt.PromptVisualTone.Standard) =>
                _w.ShowAppPromptCooperatingWithAiAnswer(message, title, button, image, tone);

            public void ShowModal(System.Windows.Window dialog) =>
                _w.ShowModalDialogCooperatingWithAiAnswer(dialog);

            /// <summary>
            /// Activates the window only while it is visible. Any exception is swallowed so that a
            /// failed activation does not interrupt the share flow.
            /// </summary>
            public void ActivateOwner()
            {
                try
                {
                    if (_w.IsVisible) _w.Activate();
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Writes every board page to a PDF at <paramref name="path"/> for sharing: each page is
        /// drawn the way its thumbnail is (background or board colour, images and texts around the
        /// ink), at the board's size with its width held to 1920 pixels.
        /// </summary>
        private async Task ExportToPdfAsync(string path)
        {
            // Writes the displayed pages into the store first, so the rendering below reads their
            // current strokes.
            PersistAllDisplayedPagesToStore();
            // Falls back to 1280×720 when the host is missing or not yet laid out.
            double boardW = MainInkCanvasHost is { ActualWidth: > 1 } ? MainInkCanvasHost.ActualWidth : 1280;
            double boardH = MainInkCanvasHost is { ActualHeight: > 1 } ? MainInkCanvasHost.ActualHeight : 720;
            // The scale is capped at 1, so only boards wider than 1920 shrink. A 2560×1440 board
            // gives 0.75 and a 1920×1080 bitmap, while a 1280×720 board stays 1280×720.
            double scale = Math.Min(1.0, 1920 / boardW);
            // Math.Max keeps both bitmap dimensions at least 1.
            int pixW = Math.Max(1, (int)Math.Round(boardW * scale));
            int pixH = Math.Max(1, (int)Math.Round(boardH * scale));

            // Every page is rendered here on the calling thread; only the file creation and PDF
            // write are moved to the thread pool.
            var pages = new System.Collections.Generic.List<BoardPdfPage>(_inkPages.Count);
            for (int i = 0; i < _inkPages.Count; i++)
                pages.Add(RenderPageForPdf(i, pixW, pixH, scale));

            await Task.Run(() =>
            {
                // File.Create replaces any existing file. The stream is disposed even if Write
                // throws, and the exception reaches the caller through the await.
                using var file = System.IO.File.Create(path);
                BoardPdfWriter.Write(file, pages);
            });
        }

        /// <summary>
        /// Renders one page to an opaque pixW×pixH bitmap: first a fill, then the page content
        /// scaled by scale.
        /// </summary>
        private BoardPdfPage RenderPageForPdf(int pageIndex, int pixW, int pixH, double scale)
        {
            // The background image is decoded at the bitmap width.
            var bg = _inkPages.HasBackground(pageIndex) ? _inkPages.DecodeBackground(pageIndex, pixW) : null;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var full = new Rect(0, 0, pixW, pixH);
                // The board colour goes down first, so the page stays opaque. The grid brush is
                // drawn only when the page has no background image.
                dc.DrawRectangle(new SolidColorBrush(_boardBackgroundColor), null, full);
                if (bg != null)
                    dc.DrawRectangle(new ImageBrush(bg) { Stretch = Stretch.UniformToFill }, null, full);
                else if (_boardGridType != BoardGridType.None && BoardGridCanvas?.Background != null)
                    dc.DrawRectangle(BoardGridCanvas.Background, null, full);
                // Page content is in board units, so this transform does all the scaling. The
                // helpers below therefore receive scale 1 and zero offsets.
                dc.PushTransform(new ScaleTransform(scale, scale));
                // Images and texts filtered as below the ink are drawn before the strokes.
                DrawPageImagesToDc(dc, pageIndex, scale: 1, offsetX: 0, offsetY: 0, aboveInkFilter: false);
                DrawPageTextsToDc(dc, pageIndex, scale: 1, offsetX: 0, offsetY: 0, aboveInkFilter: false);
                // Highlighter strokes are drawn before pen strokes, so pen ink stays on top.
                Ink.InkPenDrawingAttributes.DrawStrokesHighlighterThenPen(dc, _inkPages.StrokesOn(pageIndex));
                // The second pass draws the images and texts filtered as above the ink over the
                // strokes.
                DrawPageImagesToDc(dc, pageIndex, scale: 1, offsetX: 0, offsetY: 0, aboveInkFilter: true);
                DrawPageTextsToDc(dc, pageIndex, scale: 1, offsetX: 0, offsetY: 0, aboveInkFilter: true);
                dc.Pop();
            }
            // At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches the
            // pixW×pixH rectangle drawn above.
            var bmp = new RenderTargetBitmap(pixW, pixH, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // The page is opaque: the board colour is drawn first.
            return BoardPdfPage.FromOpaque(bmp);
        }
    }
}
