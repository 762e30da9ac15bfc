/*
 * Turns a presentation into numbered PNG slide images, or into a PDF when slicing fails, by
 * driving PowerPoint or WPS through late-bound COM. Export picks a ProgID, and TryExportWith
 * starts the application, opens the file and calls TryExportSlides. On success the live COM
 * objects move into a PowerPointExportLease, whose Dispose later calls ClosePowerPoint. While a
 * newly started process runs, a background WindowPark thread keeps that process's windows
 * off-screen and off the taskbar; the one static _windowPark is replaced by StartWindowPark and
 * ended by StopWindowPark or ClosePowerPoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace CalmeFen.Courseware;

/// <summary>
/// Reason kept on the lease: None after success, NotInstalled when no usable COM class exists, and
/// Failed for any other error or a cancel.
/// </summary>
public enum PowerPointExportFail
{
    None,
    NotInstalled,
    Failed
}

/// <summary>PowerPoint/WPS COM 导出：PowerPoint 优先；Office 不可用（含 LocalServer=WPS 代理）时回退 KWPP/wpp.Application。</summary>
internal static partial class PowerPointPdfExporter
{
    /// <summary>
    /// Office tri-state values, where true is -1 and not 1.
    /// </summary>
    private const int MsoTrue = -1;
    private const int MsoFalse = 0;
    private const int PpAlertsNone = 1;
    private const int PpSaveAsPdf = 32;
    /// <summary>
    /// HRESULT that, on attempt 1 with a window-hidden instance and no presentation open yet, makes
    /// TryExportWith quit the app and start attempt 2.
    /// </summary>
    private const int InvalidRequest = unchecked((int)0x80048240);

    /// <summary>
    /// PeekMessage flag that removes each message from the queue as it is read.
    /// </summary>
    private const uint PmRemove = 0x0001;

    /// <summary>
    /// WindowPark keeps its instance of this delegate in a field, so it stays referenced for as
    /// long as the thread passes it to EnumWindows.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// The virtual-screen metrics give the left and top edges of the combined desktop, and the park
    /// position is measured from them.
    /// </summary>
    private const int SwRestore = 9;
    private const int SwForceMinimize = 11;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    /// <summary>
    /// SetWindowPos flags that only move the window, keeping its size and z-order and not
    /// activating it.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// Mirrors the Win32 MSG layout field by field so PeekMessage can fill it.
    /// </summary>
    private struct NativeMsg
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x;
        public int y;
    }

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(
        out NativeMsg msg,
        IntPtr hwnd,
        uint filterMin,
        uint filterMax,
        uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref NativeMsg msg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref NativeMsg msg);

    /// <summary>
    /// Shell taskbar interface, used here for HrInit and DeleteTab on parked windows; the method
    /// order must match the native vtable.
    /// </summary>
    [ComImport]
    [Guid("56FDF342-FD6D-11d0-958A-006097C9A090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
    }

    /// <summary>
    /// At most one park runs at a time: StartWindowPark disposes the previous park before storing a
    /// new one, and StopWindowPark clears this field.
    /// </summary>
    private static WindowPark? _windowPark;

    /// <summary>
    /// Tries the chosen ProgID first. Only when that try ends NotInstalled and was not already WPS
    /// does it try a WPS ProgID once, on the same lease, so the last result wins. The caller owns
    /// the returned lease and must Dispose it to close the application after a success.
    /// </summary>
    public static PowerPointExportLease Export(
        string pptPath,
        string pdfPath,
        string slideDir,
        int maxPages,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        SlideExportHooks? hooks = null)
    {
        var lease = new PowerPointExportLease();
        string? progId = ChooseProgId();
        if (progId == null)
        {
            lease.Fail(PowerPointExportFail.NotInstalled);
            return lease;
        }

        if (TryExportWith(progId, pptPath, pdfPath, slideDir, maxPages, canvasDipW, canvasDipH,
                         pixelsPerDip, lease, hooks))
            return lease;
        // After a cancel the failure already recorded stands, and the WPS fallback is skipped.
        if (hooks?.IsCancelled?.Invoke() == true)
            return lease;

        if (lease.Reason == PowerPointExportFail.NotInstalled && !IsWpsProgId(progId))
        {
            string? wps = ChooseWpsProgId();
            if (wps != null)
                TryExportWith(wps, pptPath, pdfPath, slideDir, maxPages, canvasDipW, canvasDipH,
                              pixelsPerDip, lease, hooks);
        }

        return lease;
    }

    /// <summary>
    /// Up to two attempts. Attempt 1 opens the file without a window and slices it; if slicing
    /// fails without a cancel, it closes the file, reopens it with a window and slices again; if
    /// that also fails, it saves the open presentation as a PDF. Attempt 2 runs only after an
    /// InvalidRequest error in attempt 1. Returns true only after lease.Succeed.
    /// </summary>
    private static bool TryExportWith(string progId, string pptPath, string pdfPath, string slideDir,
                                      int maxPages, double canvasDipW, double canvasDipH,
                                      double pixelsPerDip, PowerPointExportLease lease,
                                      SlideExportHooks? hooks)
    {
        Type? type = Type.GetTypeFromProgID(progId);
        if (type is null)
        {
            lease.Fail(PowerPointExportFail.NotInstalled);
            return false;
        }

        object? app = null;
        object? presentations = null;
        object? presentation = null;
        bool hideWindow = false;
        bool success = false;
        // Process image name used to find the process the COM activation starts.
        string processName = IsWpsProgId(progId) ? "wpp" : "POWERPNT";

        try
        {
            for (int attempt = 1; attempt <= 2 && !success; attempt++)
            {
                if (hooks?.IsCancelled?.Invoke() == true)
                {
                    lease.Fail(PowerPointExportFail.Failed);
                    return false;
                }

                try
                {
                    // The snapshot is taken before CreateInstance, so a PID missing from it marks
                    // a newly launched process; an already running server yields no new PID and no
                    // park.
                    HashSet<int> pidsBefore = SnapshotPids(processName);
                    app = Activator.CreateInstance(type);
                    if (app is null)
                    {
                        lease.Fail(PowerPointExportFail.NotInstalled);
                        return false;
                    }

                    // From here hideWindow is also the quit flag passed to Succeed and
                    // ClosePowerPoint. It is cleared below when presentations are already open, so
                    // that instance is not quit and its windows are not parked.
                    hideWindow = true;

                    uint pid = FindNewPid(processName, pidsBefore);
                    // pid is only tested for non-zero; StartWindowPark searches for the new
                    // process again itself.
                    if (pid != 0)
                        StartWindowPark(processName, pidsBefore);

                    TrySetComProperty(app, "DisplayAlerts", PpAlertsNone);

                    presentations = GetProperty(app, "Presentations");
                    if (presentations is null)
                    {
                        lease.Fail(PowerPointExportFail.Failed);
                        return false;
                    }

                    // A count above zero means other documents are open in this application, so
                    // parking stops and quitting is turned off.
                    if (Convert.ToInt32(GetProperty(presentations, "Count") ?? 0) > 0)
                    {
                        hideWindow = false;
                        StopWindowPark();
                    }

                    // True on attempt 1, where the file opens without a window because
                    // OpenPresentation receives the negation; attempt 2 opens with a window
                    // straight away.
                    bool openWithWindow = attempt == 1;

                    presentation = OpenPresentation(presentations, pptPath, !openWithWindow);
                    if (presentation is null)
                    {
                        lease.Fail(PowerPointExportFail.Failed);
                        return false;
                    }

                    bool sliceOk = TryExportSlides(
                        presentation, slideDir, maxPages, canvasDipW, canvasDipH, pixelsPerDip,
                        /*reportFailure=*/ !openWithWindow, hooks, out List<string> pngs, out int slideCount,
                        out bool cancelled);

                    // DiscardShown is invoked before slices from a failed run are replaced: here
                    // by the windowed retry, and below by the PDF fallback.
                    if ((!sliceOk && !cancelled) && openWithWindow)
                    {
                        hooks?.DiscardShown?.Invoke();
                        TryInvoke(presentation, "Close");
                        ReleaseCom(presentation);
                        presentation = null;

                        // When the app counts as ours (no documents were already open), it is made
                        // visible before the windowed open.
                        if (hideWindow)
                            TrySetComProperty(app, "Visible", MsoTrue);

                        presentation = OpenPresentation(presentations, pptPath, withWindow: true);
                        if (presentation is not null)
                        sliceOk = TryExportSlides(
                            presentation, slideDir, maxPages, canvasDipW, canvasDipH, pixelsPerDip,
                            /*reportFailure=*/ true, hooks, out pngs, out slideCount, out cancelled);
                    }

                    // On slice success the lease takes over the app, the collection and the
                    // presentation; success = true stops the finally block from closing them now.
                    if (sliceOk && presentation is not null)
                    {
                        lease.Succeed(app, presentations, presentation, hideWindow, pngs, slideCount);
                        success = true;
                        return true;
                    }

                    // A failed reopen or a cancel ends here. Otherwise the open presentation falls
                    // back to PDF, and the lease gets no PNG list and a slide count of 0.
                    if (presentation is null || cancelled || hooks?.IsCancelled?.Invoke() == true)
                    {
                        lease.Fail(PowerPointExportFail.Failed);
                        return false;
                    }

                    hooks?.DiscardShown?.Invoke();
                    if (!TryWritePdf(presentation, pdfPath, out string? pdfDetail))
                    {
                        lease.Fail(PowerPointExportFail.Failed, pdfDetail);
                        return false;
                    }

                    lease.Succeed(app, presentations, presentation, hideWindow, null, 0);
                    success = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // The class-not-registered error, unwrapped from TargetInvocationException, is
                    // reported as NotInstalled so that Export may still try WPS.
                    if (IsClassNotRegistered(ex))
                    {
                        lease.Fail(PowerPointExportFail.NotInstalled);
                        return false;
                    }

                    // Retries only on attempt 1, only for an instance it would quit, only before
                    // any presentation opened, and only for InvalidRequest; the app is quit and
                    // attempt 2 opens with a window.
                    bool retryWithoutWindow = attempt == 1
                        && hideWindow
                        && presentation is null
                        && HResultOf(ex) == InvalidRequest;
                    if (retryWithoutWindow)
                    {
                        ClosePowerPoint(app, presentations, presentation, quitWhenDone: true);
                        app = presentations = presentation = null;
                        continue;
                    }

                    string detail = Describe(ex);
                    lease.Fail(PowerPointExportFail.Failed, detail);
                    return false;
                }
            }

            return false;
        }
        finally
        {
            // On every non-success exit, closes and releases whatever this call created;
            // hideWindow decides whether Quit is sent.
            if (!success)
                ClosePowerPoint(app, presentations, presentation, hideWindow);
        }
    }

    /// <returns>slice 成功；cancelled=用户在转换中关闭板书时 true。</returns>
    private static bool TryExportSlides(
        object presentation,
        string slideDir,
        int maxPages,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        bool reportFailure,
        SlideExportHooks? hooks,
        out List<string>? pngs,
        out int slideCount,
        out bool cancelled)
    {
        // Sizes every PNG so the slide page fits inside the canvas at the given pixel scale, then
        // exports slides 1 to take in order into slideDir. pngs is set only when every slide
        // succeeds.
        pngs = null;
        slideCount = 0;
        cancelled = false;
        object? pageSetup = null;
        object? slides = null;

        try
        {
            pageSetup = GetProperty(presentation, "PageSetup");
            if (pageSetup is null)
                return StopSlides("page setup null", reportFailure);

            // Slide size comes back in points; a missing value or one below 1 stops the slice.
            double slideW = Convert.ToDouble(GetProperty(pageSetup, "SlideWidth") ?? 0);
            double slideH = Convert.ToDouble(GetProperty(pageSetup, "SlideHeight") ?? 0);
            if (slideW < 1 || slideH < 1)
                return StopSlides($"slide size {slideW}x{slideH}", reportFailure);

            // 渲染预算：WebView 板内容区 DIP × pixelsPerDip（应用壳 WPF 缩放）。
            // pixelsPerDip 超出 0.5–4× 时回退为 1，避免异常 scale 导致 PPT 栅格过大。
            if (pixelsPerDip < 0.5 || double.IsNaN(pixelsPerDip) || pixelsPerDip > 4)
                pixelsPerDip = 1;
            // Canvas sizes below 1 DIP are clamped to 1 so the fit scale stays positive.
            if (canvasDipW < 1)
                canvasDipW = 1;
            if (canvasDipH < 1)
                canvasDipH = 1;

            const double PptPointsPerInch = 72.0;
            const double PptDipsPerInch = 96.0;
            // 与 PPT 实际导出一致：页面 pt → 等效渲染 DIP（不含 app DpiScale，避免除不尽时 AR 失真）
            double pageDipW = slideW * PptDipsPerInch / PptPointsPerInch;
            double pageDipH = slideH * PptDipsPerInch / PptPointsPerInch;
            // Example: a 960x540 pt slide is 1280x720 DIP. In a 1000x800 canvas, fitScale =
            // min(0.78125, 1.111) = 0.78125, so at pixelsPerDip 1.5 the PNG is ceil(1500) = 1500
            // by ceil(843.75) = 844 pixels.
            double fitScale = Math.Min(canvasDipW / pageDipW, canvasDipH / pageDipH);
            int width = Math.Max(1, (int)Math.Ceiling(pageDipW * fitScale * pixelsPerDip));
            int height = Math.Max(1, (int)Math.Ceiling(pageDipH * fitScale * pixelsPerDip));

            slides = GetProperty(presentation, "Slides");
            if (slides is null)
                return StopSlides("slides null", reportFailure);

            slideCount = Convert.ToInt32(GetProperty(slides, "Count") ?? 0);
            // A negative maxPages counts as 0 and take never exceeds the slide count, so zero
            // slides or zero pages fail the slice.
            int take = Math.Min(Math.Max(maxPages, 0), slideCount);
            if (take <= 0)
                return StopSlides($"take={take} slideCount={slideCount}", reportFailure);

            Directory.CreateDirectory(slideDir);
            var outPngs = new List<string>(take);
            // The COM Slides collection is 1-based; i also gives the file name, padded to three
            // digits (001.png), which grows to four digits past 999.
            for (int i = 1; i <= take; i++)
            {
                // Cancellation is checked before each slide; files already written stay in
                // slideDir.
                if (hooks?.IsCancelled?.Invoke() == true)
                {
                    cancelled = true;
                    return false;
                }

                object? slide = Invoke(slides, "Item", i);
                if (slide is null)
                    return StopSlides($"slide {i} null", reportFailure);

                string pngPath = Path.Combine(slideDir, i.ToString("000") + ".png");
                try
                {
                    // Each slide object is released right after Export, whether or not Export
                    // throws.
                    Invoke(slide, "Export", pngPath, "PNG", width, height);
                }
                finally
                {
                    ReleaseCom(slide);
                }

                // A missing file, or one under 8 bytes, counts as a failed export.
                if (!File.Exists(pngPath) || new FileInfo(pngPath).Length < 8)
                    return StopSlides($"slide {i} png missing", reportFailure);
                outPngs.Add(pngPath);
                // OnSlide receives the 1-based index, the number of slides to export and the new
                // file path.
                hooks?.OnSlide?.Invoke(i, take, pngPath);
            }

            pngs = outPngs;
            return true;
        }
        catch (Exception)
        {
            // Any COM or IO error fails the slice. It counts as cancelled only if the cancel hook
            // already reports true, which also blocks the windowed retry and the PDF fallback.
            if (hooks?.IsCancelled?.Invoke() == true)
                cancelled = true;
            return false;
        }
        finally
        {
            ReleaseCom(slides);
            ReleaseCom(pageSetup);
        }

        static bool StopSlides(string why, bool report)
        {
            return false;
        }
    }

    /// <summary>
    /// Positional Open arguments: file name, ReadOnly true, Untitled false, then WithWindow.
    /// </summary>
    private static object? OpenPresentation(object presentations, string pptPath, bool withWindow) =>
        Invoke(presentations, "Open", pptPath, MsoTrue, MsoFalse, withWindow ? MsoTrue : MsoFalse);

    /// <summary>
    /// Parks only a process that was absent from the snapshot; any existing park is disposed first,
    /// so only one park thread runs.
    /// </summary>
    private static void StartWindowPark(string processName, HashSet<int> before)
    {
        uint pid = FindNewPid(processName, before);
        if (pid == 0)
            return;

        StopWindowPark();
        _windowPark = new WindowPark(pid);
    }

    /// <summary>
    /// Each Process object is disposed right after its Id is read.
    /// </summary>
    private static HashSet<int> SnapshotPids(string processName)
    {
        var pids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName(processName))
            using (p)
            {
                pids.Add(p.Id);
            }
        return pids;
    }

    /// <summary>
    /// Returns the last new PID in enumeration order, or 0 when none appeared; if several new
    /// processes share the name, only one is chosen.
    /// </summary>
    private static uint FindNewPid(string processName, HashSet<int> before)
    {
        uint found = 0;
        foreach (var p in Process.GetProcessesByName(processName))
        using (p)
        {
            if (!before.Contains(p.Id))
                found = (uint)p.Id;
        }
        return found;
    }

    /// <summary>
    /// A window whose right edge is at or left of the virtual screen's left edge counts as already
    /// parked and is skipped on later passes.
    /// </summary>
    private static bool AlreadyOffScreen(IntPtr hwnd)
    {
        if (!GetWindowRect(hwnd, out NativeRect r))
            return false;
        return r.Right <= GetSystemMetrics(SmXVirtualScreen);
    }

    /// <summary>
    /// Background thread that enumerates top-level windows every 15 ms. Visible, still on-screen
    /// windows of one PID are moved far left, force-minimized and removed from the taskbar. It
    /// loops until ReleaseForQuit or Dispose sets _stop.
    /// </summary>
    private sealed class WindowPark : IDisposable
    {
        private readonly uint _pid;
        private readonly EnumWindowsProc _visit;
        private readonly Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Set after the first taskbar call throws; from then on HideTab does nothing.
        /// </summary>
        private bool _taskbarFailed;
        private ITaskbarList? _taskbar;
        /// <summary>
        /// Switched from 0 to 1 atomically, so the body of Dispose runs once.
        /// </summary>
        private int _disposed;

        public WindowPark(uint pid)
        {
            _pid = pid;
            _visit = new EnumWindowsProc(Visit);
            _thread = new Thread(Loop) { IsBackground = true, Name = "PptPark" };
            _thread.Start();
        }

        /// <summary>Quit 前：先还原当前窗口，避免 SaveChanges 卡住；线程留给 Dispose。</summary>
        internal void ReleaseForQuit()
        {
            // Stops the loop and waits up to 200 ms, so the park thread does not park again a
            // window restored below.
            _stop = true;
            try
            {
                _thread.Join(200);
            }
            catch
            {
                /* ignore */
            }

            // 最后一次现场还原（此时 COM 的 Quit 还没发出去）
            EnumWindows(RestoreVisit, IntPtr.Zero);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // Join waits at most 200 ms; the thread is a background thread, so a slow pass does
            // not keep the process alive.
            _stop = true;
            try
            {
                _thread.Join(200);
            }
            catch
            {
                /* ignore */
            }

            if (_taskbar != null)
            {
                try
                {
                    Marshal.ReleaseComObject(_taskbar);
                }
                catch
                {
                    /* ignore */
                }
                _taskbar = null;
            }

        }

        private void Loop()
        {
            while (!_stop)
            {
                EnumWindows(_visit, IntPtr.Zero);
                Thread.Sleep(15);
            }
        }

        private bool Visit(IntPtr hwnd, IntPtr lParam)
        {
            // Returning false ends EnumWindows early once stopping has been requested.
            if (_stop)
                return false;

            // Skips windows of other processes, hidden windows and windows already parked;
            // returning true keeps the enumeration going.
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid != _pid || !IsWindowVisible(hwnd) || AlreadyOffScreen(hwnd))
                return true;

            ParkAway(hwnd);
            HideTab(hwnd);
            return true;
        }

        /// <summary>
        /// Unlike Visit, this does not check visibility, so every window of the process is taken
        /// out of minimized or maximized state.
        /// </summary>
        private bool RestoreVisit(IntPtr hwnd, IntPtr lParam)
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == _pid)
                RestoreOffScreen(hwnd);
            return true;
        }

        private void HideTab(IntPtr hwnd)
        {
            if (_taskbarFailed)
                return;
            try
            {
                // Created on first use and reused; HrInit runs before each DeleteTab.
                _taskbar ??= (ITaskbarList)new TaskbarList();
                _taskbar.HrInit();
                _taskbar.DeleteTab(hwnd);
            }
            catch
            {
                _taskbarFailed = true;
                _taskbar = null;
            }
        }
    }

    private static void ParkAway(IntPtr hwnd)
    {
        // 甩到虚拟屏最左侧再往外约 16000 px，然后最小化
        int x = GetSystemMetrics(SmXVirtualScreen) - 16000;
        // Y is the top of the virtual screen; only the position changes.
        int y = GetSystemMetrics(SmYVirtualScreen);
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate);
        ShowWindow(hwnd, SwForceMinimize);
    }

    /// <summary>
    /// Moves the window off-screen, restores it if it is minimized or maximized, then moves it
    /// again, because restoring puts back the window's normal placement. The window ends up in
    /// normal state but still off-screen.
    /// </summary>
    private static void RestoreOffScreen(IntPtr hwnd)
    {
        int x = GetSystemMetrics(SmXVirtualScreen) - 16000;
        int y = GetSystemMetrics(SmYVirtualScreen);
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate);
        if (IsIconic(hwnd) || IsZoomed(hwnd))
            ShowWindow(hwnd, SwRestore);
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>
    /// The park is taken out of the static field before it is disposed, so a second call finds null
    /// and does nothing.
    /// </summary>
    private static void StopWindowPark()
    {
        var park = _windowPark;
        _windowPark = null;
        park?.Dispose();
    }

    /// <param name="quitWhenDone">false：PowerPoint 中已有打开的文档，不应退出。</param>
    private static void ClosePowerPoint(object? app, object? presentations, object? presentation,
        bool quitWhenDone)
    {
        // Marks the presentation saved so that closing does not ask about changes, then sends one
        // Quit. If that fails, it releases the parked windows, shows the app, pumps messages and
        // tries Quit up to three more times; if that still fails, it closes the presentation and
        // tries Quit again. With quitWhenDone false no Quit is sent and only the presentation is
        // closed.
        try
        {
            // With nothing opened, only the finally block runs, which stops any park.
            if (app is null && presentation is null)
                return;

            if (presentation is not null)
                TrySetComProperty(presentation, "Saved", MsoTrue);

            bool quitOk = quitWhenDone && TryQuitOnce(app);
            if (!quitOk)
            {
                // PowerPoint 可在另一线程 COM 调用失败时弹框；兜底放出窗口后再试
                _windowPark?.ReleaseForQuit();

                if (quitWhenDone && app is not null)
                {
                    TrySetComProperty(app, "Visible", MsoTrue);
                    // Pumps this thread's message queue for 200 ms before the retry.
                    PumpStaMessages(200);
                }

                if (presentation is not null)
                    TrySetComProperty(presentation, "Saved", MsoTrue);
                quitOk = quitWhenDone && TryQuit(app);
            }
            if (!quitOk)
            {
                // Last resort: close the presentation directly, then make one more round of Quit
                // attempts if quitting is allowed.
                TryInvoke(presentation, "Close");
                if (quitWhenDone)
                    TryQuit(app);
            }

            // Released child first: presentation, then collection, then application.
            ReleaseCom(presentation);
            ReleaseCom(presentations);
            ReleaseCom(app);
        }
        finally
        {
            StopWindowPark();
        }
    }

    /// <summary>只发一次 Quit，失败时不重试。</summary>
    private static bool TryQuitOnce(object? app)
    {
        if (app is null)
            return false;
        try
        {
            Invoke(app, "Quit");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>多次尝试 Quit，避免 PowerPoint 忙或弹框时留下重复 COM 子进程。</summary>
    private static bool TryQuit(object? app)
    {
        if (app is null)
            return false;
        // Up to three Quit calls. Between failures the app is made visible and messages are pumped
        // for 200 ms, so the added wait is at most about 400 ms.
        for (int i = 1; i <= 3; i++)
        {
            try
            {
                Invoke(app, "Quit");
                return true;
            }
            catch
            {
                if (i == 3)
                    return false;
                TrySetComProperty(app, "Visible", MsoTrue);
                PumpStaMessages(200);
            }
        }

        return false;
    }

    /// <summary>
    /// Drains every message queued for this thread, then sleeps 15 ms, and repeats until the time
    /// has passed; 200 ms gives about 13 rounds.
    /// </summary>
    private static void PumpStaMessages(int milliseconds)
    {
        long end = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < end)
        {
            while (PeekMessage(out NativeMsg msg, IntPtr.Zero, 0, 0, PmRemove))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }

            Thread.Sleep(15);
        }
    }

    /// <summary>优先真 PowerPoint；Registry64 上经常只有 LocalServer=WPS 的代理 CLSID —— 优先用 WPS 库版本（KWPP / wpp）。</summary>
    private static string? ChooseProgId()
    {
        if (HasMicrosoftPowerPoint())
            return "PowerPoint.Application";
        return ChooseWpsProgId();
    }

    /// <summary>
    /// KWPP is preferred over wpp; null means neither WPS ProgID is registered.
    /// </summary>
    private static string? ChooseWpsProgId()
    {
        if (Type.GetTypeFromProgID("KWPP.Application") is not null)
            return "KWPP.Application";
        if (Type.GetTypeFromProgID("wpp.Application") is not null)
            return "wpp.Application";
        return null;
    }

    private static bool IsWpsProgId(string progId) =>
        progId.StartsWith("KWPP.", StringComparison.OrdinalIgnoreCase)
        || progId.StartsWith("wpp.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A registered PowerPoint.Application counts as real PowerPoint unless its LocalServer32 path
    /// contains wpp.exe or its CLSID equals the fixed constant below.
    /// </summary>
    private static bool HasMicrosoftPowerPoint()
    {
        if (Type.GetTypeFromProgID("PowerPoint.Application") is null)
            return false;

        string? local = ReadLocalServer("PowerPoint.Application");
        if (!string.IsNullOrEmpty(local) &&
            local.Contains("wpp.exe", StringComparison.OrdinalIgnoreCase))
            return false;

        // CLSID lookup order is current user 64-bit, then machine 64-bit, then machine 32-bit; the
        // first non-null value wins.
        string? clsid = ReadDefault("Software\\Classes\\PowerPoint.Application\\CLSID", Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault("Software\\Classes\\PowerPoint.Application\\CLSID", Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault("Software\\Classes\\PowerPoint.Application\\CLSID", Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
        const string AppClsid = "{44720441-94BF-4940-926D-4F38FECF2A48}";
        if (string.Equals(clsid, AppClsid, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Resolves the ProgID to a CLSID, then reads that CLSID's LocalServer32 default value using
    /// the same three-place order; returns null if either step finds nothing.
    /// </summary>
    private static string? ReadLocalServer(string progId)
    {
        string? clsid = ReadDefault("Software\\Classes\\" + progId + "\\CLSID", Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault("Software\\Classes\\" + progId + "\\CLSID", Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault("Software\\Classes\\" + progId + "\\CLSID", Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
        if (string.IsNullOrEmpty(clsid))
            return null;
        string sub = "Software\\Classes\\CLSID\\" + clsid + "\\LocalServer32";
        return ReadDefault(sub, Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault(sub, Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            ?? ReadDefault(sub, Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
    }

    /// <summary>
    /// Reads a key's default value; a missing key, a non-string value or a registry exception gives
    /// null.
    /// </summary>
    private static string? ReadDefault(string subKey, Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view)
    {
        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey);
            return key?.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If SaveAs throws, any partial PDF is deleted and the message is returned; a missing or
    /// under-8-byte file after SaveAs fails with no detail.
    /// </summary>
    private static bool TryWritePdf(object presentation, string pdfPath, out string? detail)
    {
        detail = null;
        try
        {
            Invoke(presentation, "SaveAs", pdfPath, PpSaveAsPdf, MsoFalse);
        }
        catch (Exception ex)
        {
            detail = Describe(ex);
            TryDeleteFile(pdfPath);
            return false;
        }

        if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length < 8)
            return false;
        return true;
    }

    /// <summary>
    /// Late-bound IDispatch calls. Errors from the COM side arrive wrapped in
    /// TargetInvocationException, which the helpers below unwrap.
    /// </summary>
    private static object? GetProperty(object target, string name) =>
        target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);

    private static object? Invoke(object target, string name, params object?[] args) =>
        target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);

    private static void TrySetComProperty(object target, string name, object value)
    {
        try
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }
        catch
        {
            /* 部分代理对象不允许改属性 */
        }
    }

    private static void TryInvoke(object? target, string name)
    {
        if (target is null)
            return;
        try
        {
            Invoke(target, name);
        }
        catch
        {
            /* ignore */
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }

    private static bool IsClassNotRegistered(Exception ex)
    {
        Exception current = ex;
        while (current is TargetInvocationException { InnerException: { } inner })
            current = inner;
        // Unwraps nested TargetInvocationException layers to reach the COM error before comparing
        // its code.
        return current is COMException { ErrorCode: unchecked((int)0x80040154) };
    }

    private static string Describe(Exception ex)
    {
        Exception current = ex;
        while (current is TargetInvocationException { InnerException: { } inner })
            current = inner;
        // Uses the innermost message, and the outer one when the inner message is blank.
        return string.IsNullOrWhiteSpace(current.Message) ? ex.Message : current.Message;
    }

    private static int HResultOf(Exception ex)
    {
        Exception current = ex;
        while (current is TargetInvocationException { InnerException: { } inner })
            current = inner;
        return current.HResult;
    }

    private static void ReleaseCom(object? com)
    {
        // FinalReleaseComObject drops every runtime reference to the object at once, so callers
        // must not use it again; null and non-COM values are ignored.
        if (com is null || !Marshal.IsComObject(com))
            return;
        try
        {
            Marshal.FinalReleaseComObject(com);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Optional caller callbacks; each may be null and is then skipped. IsCancelled is polled
    /// before each attempt, before each slide and after failures.
    /// </summary>
    internal sealed class SlideExportHooks
    {
        public Action<int, int, string>? OnSlide { init; get; }
        public Action? DiscardShown { init; get; }
        public Func<bool>? IsCancelled { init; get; }
    }

    /// <summary>导出窗口持有 PowerPoint；关闭时 Dispose 才 Quit。</summary>
    internal sealed class PowerPointExportLease : IDisposable
    {
        private object? _app;
        private object? _presentations;
        private object? _presentation;
        private bool _quitWhenDone;
        /// <summary>
        /// Set only by Succeed, so Dispose closes PowerPoint only after a success; _quitWhenDone
        /// carries hideWindow from TryExportWith.
        /// </summary>
        private bool _armed;
        private bool _disposed;

        public bool Ok { get; private set; }
        public PowerPointExportFail Reason { get; private set; }
        public string? Detail { get; private set; }

        /// <summary>转换成功时导出的 PNG 路径。</summary>
        public IReadOnlyList<string>? PngPaths { get; private set; }

        public int SlideCount { get; private set; }

        /// <summary>
        /// Overwrites the reason and detail, but leaves PngPaths, SlideCount and any held COM
        /// objects unchanged.
        /// </summary>
        public void Fail(PowerPointExportFail reason, string? detail = null)
        {
            Ok = false;
            Reason = reason;
            Detail = detail;
        }

        /// <summary>
        /// Takes over the three COM objects. pngPaths is null and slideCount is 0 when the result
        /// came from the PDF fallback.
        /// </summary>
        public void Succeed(
            object app,
            object presentations,
            object presentation,
            bool quitWhenDone,
            IReadOnlyList<string>? pngPaths,
            int slideCount)
        {
            Ok = true;
            Reason = PowerPointExportFail.None;
            Detail = null;
            PngPaths = pngPaths;
            SlideCount = slideCount;
            _app = app;
            _presentations = presentations;
            _presentation = presentation;
            _quitWhenDone = quitWhenDone;
            _armed = true;
        }

        public void Dispose()
        {
            // A second call returns at once; a lease that never succeeded holds nothing and only
            // marks itself disposed.
            if (_disposed)
                return;
            _disposed = true;
            if (!_armed)
                return;
            _armed = false;
            ClosePowerPoint(_app, _presentations, _presentation, _quitWhenDone);
            _app = null;
            _presentations = null;
            _presentation = null;
        }
    }
}
