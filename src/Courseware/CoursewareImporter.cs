/*
 * Turns a PDF or PowerPoint file into page PNGs sized for the ink canvas. Decks go through
 * StartPowerPointExport on a dedicated STA thread that writes into a per-import temp folder. The
 * export yields either slide PNG paths, which are normalized here or left to onPage, or a PDF that
 * is awaited and then rasterized like a direct PDF import. Failures and cancellation come back as
 * a CoursewareImportResult rather than as exceptions. The temp folder is deleted only after the
 * export thread signals shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace CalmeFen.Courseware;

/// <summary>
/// Imports PDF or PowerPoint courseware as ink-canvas page PNGs (letterboxed, at most maxPages pages).
/// </summary>
internal static class CoursewareImporter
{
    public static async Task<CoursewareImportResult> ImportAsync(
        string path,
        int maxPages,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        Color boardColor,
        Action<int, int, byte[]>? onPage = null,
        Func<bool>? isCancelled = null,
        Action? discardShown = null)
    {
        // A non-positive page cap can yield no pages, so it is reported as Empty before any file
        // or thread work starts.
        if (maxPages <= 0)
        {
            return new CoursewareImportResult { Fail = CoursewareImportFail.Empty };
        }

        string? tempDir = null;
        var pdfPath = path;
        // This stays completed for PDF imports. For decks it becomes the export thread's shutdown
        // task, which the finally block chains folder deletion onto.
        var shutdown = Task.CompletedTask;

        try
        {
            if (CoursewareFile.IsPowerPoint(path))
            {
                // A fresh GUID folder per import keeps concurrent imports from sharing the
                // deck.pdf or slides paths.
                tempDir = Path.Combine(Path.GetTempPath(), "DalnoTix-courseware-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                var tempPdf = Path.Combine(tempDir, "deck.pdf");
                var slideDir = Path.Combine(tempDir, "slides");

                var (exportTask, shutdownTask) = StartPowerPointExport(
                    path, tempPdf, slideDir, maxPages, canvasDipW, canvasDipH, pixelsPerDip,
                    onPage, isCancelled, discardShown);
                shutdown = shutdownTask;

                var exportResult = await exportTask;

                // Cancellation is checked after the export returns and is reported as Failed, with
                // no separate cancelled value.
                if (isCancelled?.Invoke() == true)
                {
                    return new CoursewareImportResult { Fail = CoursewareImportFail.Failed };
                }

                if (!exportResult.Ok)
                {
                    return new CoursewareImportResult
                    {
                        Fail = exportResult.Reason == PowerPointExportFail.NotInstalled
                            ? CoursewareImportFail.PowerPointNotInstalled
                            : CoursewareImportFail.PowerPointFailed,
                        Detail = exportResult.Detail
                    };
                }

                if (exportResult.PngPaths is { Count: > 0 })
                {
                    // Because onPage was handed to the exporter as its slide hook, this result
                    // carries no Pages and only reports truncation. For example, SlideCount 40
                    // with 25 paths gives Truncated true, while a SlideCount of 0 falls back to
                    // the path count and never truncates.
                    if (onPage != null)
                    {
                        var displayTotal = exportResult.SlideCount > 0
                            ? exportResult.SlideCount
                            : exportResult.PngPaths.Count;
                        return new CoursewareImportResult
                        {
                            Pages = Array.Empty<byte[]>(),
                            Truncated = displayTotal > exportResult.PngPaths.Count,
                            Fail = CoursewareImportFail.None
                        };
                    }

                    // Without a callback, the slide files are read back and fitted here. A missing
                    // or unreadable file throws and ends up as Failed in the catch below.
                    var pngPages = LoadSlidePngs(
                        exportResult.PngPaths, canvasDipW, canvasDipH, pixelsPerDip, boardColor);
                    if (pngPages.Count == 0)
                    {
                        return new CoursewareImportResult { Fail = CoursewareImportFail.Empty };
                    }

                    var totalSlides = exportResult.SlideCount > 0
                        ? exportResult.SlideCount
                        : pngPages.Count;
                    return new CoursewareImportResult
                    {
                        Pages = pngPages,
                        Truncated = totalSlides > pngPages.Count,
                        Fail = CoursewareImportFail.None
                    };
                }

                // With no slide PNGs, the exported PDF is used instead, after waiting until it
                // opens for reading and holds at least 8 bytes.
                pdfPath = tempPdf;
                await WaitUntilReadableAsync(pdfPath);
            }
            else if (!CoursewareFile.IsPdf(path))
            {
                return new CoursewareImportResult { Fail = CoursewareImportFail.Failed };
            }

            // pdfPath is either the original file or the exported deck.pdf. onPage and isCancelled
            // pass straight through to the rasterizer.
            var (pages, renderedTotal) = await PdfPageRasterizer.RasterizeAsync(
                    pdfPath, maxPages, canvasDipW, canvasDipH, pixelsPerDip, boardColor, onPage, isCancelled);

            if (isCancelled?.Invoke() == true)
            {
                return new CoursewareImportResult { Fail = CoursewareImportFail.Failed };
            }

            if (pages.Count == 0)
            {
                return new CoursewareImportResult { Fail = CoursewareImportFail.Empty };
            }

            // Truncation compares the total reported by RasterizeAsync against the cap, so 30
            // reported with maxPages 20 marks the result truncated.
            return new CoursewareImportResult
            {
                Pages = pages,
                Truncated = renderedTotal > maxPages,
                Fail = CoursewareImportFail.None
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one set on the export thread's task and rethrown by await,
            // becomes Failed with its message as Detail.
            return new CoursewareImportResult { Fail = CoursewareImportFail.Failed, Detail = ex.Message };
        }
        finally
        {
            // Deletion runs as a thread-pool continuation of the shutdown task, so ImportAsync
            // returns without waiting and the folder may still exist at that point. td copies the
            // path for the lambda.
            if (tempDir != null)
            {
                var td = tempDir;
                shutdown.ContinueWith(
                    _ => DeleteTempDir(td),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Runs PowerPoint automation on a dedicated STA thread (UI should not host Application::Quit).
    /// Second task completes after Quit finishes so temp cleanup can wait.
    /// </summary>
    private static (
        Task<(bool Ok, PowerPointExportFail Reason, string? Detail, IReadOnlyList<string>? PngPaths, int SlideCount)>
        Ready,
        Task Shutdown) StartPowerPointExport(
        string pptPath,
        string pdfPath,
        string slideDir,
        int maxPages,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        Action<int, int, byte[]>? onPage,
        Func<bool>? isCancelled,
        Action? discardShown)
    {
        // RunContinuationsAsynchronously keeps code awaiting these tasks from running inline on
        // the STA thread when a result is set.
        var ready = new TaskCompletionSource<(bool, PowerPointExportFail, string?, IReadOnlyList<string>?, int)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var shutdown = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            PowerPointPdfExporter.PowerPointExportLease? lease = null;
            try
            {
                // Export and lease disposal both run on this one thread, keeping the automation
                // work off the caller's thread.
                lease = PowerPointPdfExporter.Export(
                    pptPath,
                    pdfPath,
                    slideDir,
                    maxPages,
                    canvasDipW,
                    canvasDipH,
                    pixelsPerDip,
                    new PowerPointPdfExporter.SlideExportHooks
                    {
                        IsCancelled = isCancelled,
                        DiscardShown = discardShown,
                        OnSlide = onPage == null
                            ? null
                            : (current, total, slidePath) =>
                            {
                                // This runs on the STA thread: each exported slide file is read
                                // whole and handed to onPage with the counts the exporter
                                // supplies, so onPage is called off the UI thread.
                                var png = File.ReadAllBytes(slidePath);
                                onPage(current, total, png);
                            }
                    });
                // Only plain values are copied out, and the lease itself stays on this thread for
                // disposal.
                ready.TrySetResult((lease.Ok, lease.Reason, lease.Detail, lease.PngPaths, lease.SlideCount));
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
            }
            finally
            {
                // Dispose errors are swallowed so that shutdown completes even after a failed
                // export, and the cleanup continuation still runs.
                try
                {
                    lease?.Dispose();
                }
                catch (Exception)
                {
                    // ignore
                }

                shutdown.TrySetResult(true);
            }
        })
        {
            // As a background thread, it does not keep the process alive if the process exits
            // during an export.
            IsBackground = true,
            Name = "CoursewareSta"
        };
        // The apartment state has to be set before Start, because it cannot be changed once the
        // thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return (ready.Task, shutdown.Task);
    }

    private static async Task WaitUntilReadableAsync(string path)
    {
        // 900 attempts with a 100 ms pause give roughly 90 seconds. If the file never opens with 8
        // or more bytes, the loop simply ends and the caller rasterizes anyway.
        const int maxAttempts = 900;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // FileShare.ReadWrite lets the open succeed while another process still holds the
                // file for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length >= 8)
                {
                    break;
                }
            }
            catch (IOException)
            {
                // Still writing.
            }
            catch (UnauthorizedAccessException)
            {
                // Still writing.
            }

            await Task.Delay(100);
        }
    }

    private static List<byte[]> LoadSlidePngs(
        IReadOnlyList<string> paths,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        Color boardColor)
    {
        // Slides are read in list order, so page order follows the exporter's path list.
        var output = new List<byte[]>(paths.Count);
        for (var i = 0; i < paths.Count; i++)
        {
            var raw = File.ReadAllBytes(paths[i]);
            output.Add(NormalizePagePng(raw, canvasDipW, canvasDipH, pixelsPerDip, boardColor));
        }

        return output;
    }

    /// <summary>
    /// Ensures slide PNGs match the ink-canvas aspect and size (letterboxed contain).
    /// </summary>
    internal static byte[] NormalizePagePng(
        byte[] raw,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        Color boardColor)
    {
        // This uses the same density fallback and ceiling rounding as FitOntoCanvas, so the
        // expected size matches what fitting would produce.
        if (pixelsPerDip < 0.5 || double.IsNaN(pixelsPerDip) || pixelsPerDip > 4)
        {
            pixelsPerDip = 1;
        }

        var expectedW = Math.Max(1, (int)Math.Ceiling(canvasDipW * pixelsPerDip));
        var expectedH = Math.Max(1, (int)Math.Ceiling(canvasDipH * pixelsPerDip));
        // A one-pixel tolerance absorbs rounding differences. For a 1280×720 canvas at 1.5 the
        // target is 1920×1080, so a 1919×1080 slide is returned as is, while a 1600×1200 slide is
        // decoded and refitted.
        if (TryReadPngSize(raw, out var width, out var height) &&
            Math.Abs(width - expectedW) <= 1 &&
            Math.Abs(height - expectedH) <= 1)
        {
            return raw;
        }

        using var ms = new MemoryStream(raw, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the stream
        // once the using block disposes it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();

        var fitted = CoursewareCanvasFit.FitOntoCanvas(
            image, canvasDipW, canvasDipH, pixelsPerDip, boardColor);
        return CoursewareCanvasFit.EncodePng(fitted);
    }

    private static bool TryReadPngSize(byte[] raw, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Fixed header bytes are checked before the size fields are trusted. Input shorter than 24
        // bytes or with other header bytes counts as unknown size and gets refitted.
        if (raw.Length < 24 ||
            raw[0] != 0x89 || raw[1] != 0x50 || raw[2] != 0x4E || raw[3] != 0x47 ||
            raw[12] != 0x49 || raw[13] != 0x48 || raw[14] != 0x44 || raw[15] != 0x52)
        {
            return false;
        }

        // These are big-endian 32-bit reads. A leading byte of 0x80 or more makes the value
        // negative, which the positive check below rejects.
        width = (raw[16] << 24) | (raw[17] << 16) | (raw[18] << 8) | raw[19];
        height = (raw[20] << 24) | (raw[21] << 16) | (raw[22] << 8) | raw[23];
        return width > 0 && height > 0;
    }

    private static void DeleteTempDir(string path)
    {
        try
        {
            // Failures such as a still-locked file are ignored, which leaves the folder in the
            // temp directory.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception)
        {
            // Best-effort cleanup.
        }
    }
}
