/*
 * Exports the meeting's inked pages as a Word document of minutes. ExportMeetingTranscript first
 * saves the current page and collects every page that holds strokes. It then asks for a target
 * file and sends each page's shot, one at a time, to the main window's
 * TranscribeMeetingPageViaArkAsync while a cancellable progress window is up. BuildTranscriptPage
 * turns each reply into a MeetingTranscriptPage holding the text, sketch crops cut from the shot
 * and one signature picture per client. MeetingDocxWriter writes all the pages at the end, and
 * failed pages are then reported, counted by error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalmeFen.Ink;
using CalmeFen.Share;

namespace CalmeFen;

// The meeting minutes: every page with ink is transcribed by the AI service and written, with its
// sketches and signatures, to a .docx (MeetingDocxWriter).
public partial class MeetingWindow
{
    private async void ExportMeetingTranscript()
    {
        // The flag stops a second click from starting a parallel export while the first is waiting
        // on the service. The service is reached through MainWindow, so without it nothing
        // happens.
        if (_transcriptExportInProgress || Application.Current?.MainWindow is not MainWindow main)
            return;
        CloseMoreMenu();
        // The shown page is saved first so that its latest strokes count in the check below and in
        // the export.
        PersistCurrentMeetingPage(true);

        var pageIndexes = new List<int>();
        for (var i = 0; i < _meetingPages.Count; i++)
        {
            if (_meetingPages.StrokesOn(i).Count > 0)
                pageIndexes.Add(i);
        }
        var title = Localizer.GetString("meeting.edge.transcript");
        if (pageIndexes.Count == 0)
        {
            MeetingGlassPrompt.ShowOk(this, title, Localizer.GetString("message.export_no_content"));
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word (*.docx)|*.docx",
            DefaultExt = ".docx",
            FileName = title + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".docx",
            InitialDirectory = Directory.Exists(_shareFolderPath) ? _shareFolderPath : string.Empty,
        };
        // Cancelling the file dialog ends the export here, before the flag is set or any page is
        // sent.
        if (dialog.ShowDialog(this) != true)
            return;

        _transcriptExportInProgress = true;
        var allowClose = false;
        var cancelled = false;
        // The progress window gets a getter for allowClose and a callback that sets cancelled. The
        // loop checks cancelled before each page, so a cancel takes effect between pages and no
        // file is written.
        Window? progress = CreateStartingProgress(title, () => allowClose, () => cancelled = true);
        progress.Show();
        try
        {
            var pages = new List<MeetingTranscriptPage>();
            var failed = new Dictionary<MeetingArkTranscriptError, int>();
            foreach (var index in pageIndexes)
            {
                // Returning inside try still runs finally, which closes the progress window and
                // clears the flag.
                if (cancelled)
                    return;
                var shot = TryRenderCollectShot(index);
                var result = await main.TranscribeMeetingPageViaArkAsync(shot).ConfigureAwait(true);
                pages.Add(BuildTranscriptPage(index, shot, result));
                if (result.Error != MeetingArkTranscriptError.None)
                    failed[result.Error] = failed.GetValueOrDefault(result.Error) + 1;
            }
            if (cancelled)
                return;
            MeetingDocxWriter.Write(dialog.FileName, title, pages);
            if (failed.Count > 0)
            {
                // The pages that failed were written with only their signatures; the prompt says
                // how many, for each reason.
                ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
                MeetingGlassPrompt.ShowOk(this, title, string.Join("\n", failed.Select(f => string.Format(
                    Localizer.GetString(f.Key switch
                    {
                        MeetingArkTranscriptError.ServiceUnavailable => "meeting.transcript.fail_service_unavailable",
                        MeetingArkTranscriptError.TimedOut => "meeting.transcript.fail_timed_out",
                        _ => "meeting.transcript.fail_failed",
                    }), f.Value))));
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Meeting: transcript export", ex);
            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            MeetingGlassPrompt.ShowOk(this, title, Localizer.GetString("message.start_fail"));
        }
        finally
        {
            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            _transcriptExportInProgress = false;
        }
    }

    /// <summary>
    /// One page of the minutes: the service's reply (read as blocks by the writer, or as lines), the
    /// sketch regions it names cut from the page shot, and each phone's signature. A failed
    /// transcription leaves only the sketches and signatures.
    /// </summary>
    private MeetingTranscriptPage BuildTranscriptPage(int index, BitmapSource? shot, ArkTranscriptResult result)
    {
        // The heading reads [page/total]; for example, the third of five pages is [3/5]. Math.Max
        // keeps the total at least 1.
        var page = new MeetingTranscriptPage { Heading = $"[{index + 1}/{Math.Max(1, _meetingPages.Count)}]" };
        if (result.Error == MeetingArkTranscriptError.None && !string.IsNullOrWhiteSpace(result.Text))
        {
            page.RawText = result.Text;
            // Carriage returns are dropped before the split, so CRLF and LF replies give the same
            // lines.
            page.Lines.AddRange(result.Text.Replace("\r", string.Empty).Split('\n'));
            // Sketch boxes are cut from the shot. Without a shot they are skipped, but the text is
            // still kept.
            if (shot != null)
            {
                foreach (var box in MeetingTranscriptJson.ReadSketchBoxes(result.Text))
                {
                    var png = CropToPng(shot, box);
                    if (png != null)
                        page.SketchPngs.Add(png);
                }
            }
        }

        // Strokes are grouped by the client id stored on them, and each group becomes its own
        // picture. Strokes without an id are left out. Ordinal comparison keeps ids that differ
        // only in case apart.
        var byClient = new Dictionary<string, StrokeCollection>(StringComparer.Ordinal);
        foreach (var stroke in _meetingPages.StrokesOn(index))
        {
            var clientId = XsboardStrokeSerializer.GetSignatureClientId(stroke);
            if (clientId == null)
                continue;
            if (!byClient.TryGetValue(clientId, out var group))
                byClient[clientId] = group = new StrokeCollection();
            group.Add(stroke);
        }
        foreach (var group in byClient.Values)
        {
            var png = RenderStrokesToPng(group);
            if (png != null)
                page.SignaturePngs.Add(png);
        }
        return page;
    }

    /// <summary>The box (fractions 0..1 of the shot) cut out as PNG; null when it holds no pixel.</summary>
    private static byte[]? CropToPng(BitmapSource shot, MeetingTranscriptJson.SketchBox box)
    {
        // Each fraction is clamped to 0..1 and scaled to pixels, with the origin rounded down and
        // the size rounded up. For example, on a 1000x800 shot the box (0.25, 0.5, 0.5, 0.6) gives
        // x=250, y=400, w=500, h=480. Then h is cut to 800-400=400 so the rectangle stays inside
        // the shot.
        var x = (int)Math.Floor(Math.Clamp(box.X, 0, 1) * shot.PixelWidth);
        var y = (int)Math.Floor(Math.Clamp(box.Y, 0, 1) * shot.PixelHeight);
        var w = (int)Math.Ceiling(Math.Clamp(box.W, 0, 1) * shot.PixelWidth);
        var h = (int)Math.Ceiling(Math.Clamp(box.H, 0, 1) * shot.PixelHeight);
        w = Math.Min(w, shot.PixelWidth - x);
        h = Math.Min(h, shot.PixelHeight - y);
        // A zero-size box, or one that starts at the right or bottom edge, leaves w or h below 1
        // and gives no picture.
        if (w < 1 || h < 1)
            return null;
        return EncodePng(new CroppedBitmap(shot, new Int32Rect(x, y, w, h)));
    }

    /// <summary>The strokes drawn on white at their own bounds, with a small margin.</summary>
    private static byte[]? RenderStrokesToPng(StrokeCollection strokes)
    {
        var bounds = strokes.GetBounds();
        // A dot or a straight stroke can have a width or height below one DIP. Such groups give no
        // picture.
        if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1)
            return null;
        // Adds an 8 DIP margin on every side so the edges of the ink sit inside the picture.
        bounds.Inflate(8, 8);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, bounds.Width, bounds.Height));
            // Shifts the strokes so that the corner of the inflated bounds lands at the bitmap's
            // origin.
            dc.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
            strokes.Draw(dc);
            dc.Pop();
        }
        // At 96 DPI one DIP is one pixel, so the bitmap is the size of the bounds, rounded up.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        return EncodePng(bmp);
    }

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
