/*
 * Maps HID board contacts onto whichever ink canvas currently receives them: the meeting window,
 * the floating desktop window, or the main canvas. Each getter and preview method tests these
 * sinks in the same order, so all of them point at one board. Raw device sizes in 0.1 mm are
 * converted to DIP using the device's physical size and content rectangle. Eraser hull frames are
 * fitted to a rectangle or circle and passed to a fitted-rect session. The sink's canvas size is
 * published with Volatile writes for background threads. A 100 ms timer issues synthetic ups for
 * contacts that have gone silent.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Threading;
using CalmeFen.DesktopAnnotation;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Prompt;
using CalmeFen.Ruler;
using WpfPoint = System.Windows.Point;

namespace CalmeFen;

public partial class MainWindow
{
   // HID board state, shared by the HidInput, HidPen, HidTouch and PenDevices files.

   /// <summary>A wired contact silent this long (ms) gets a synthetic up.</summary>
   private const int HidContactSyntheticUpTimeoutMs = 400;
   /// <summary>Wi-Fi frames arrive in bursts, so its contacts get longer.</summary>
   private const int HidWifiContactSyntheticUpTimeoutMs = 1200;
   /// <summary>Contact diameters in 0.1 mm: a fine pen is at most 4 mm, a knuckle or finger at most 12 mm.</summary>
   private const int MeetingHidFinePenDiameterRaw = 40;
   /// <summary>
   /// A contact of 40 or less counts as a fine pen, 41 to 120 as a knuckle or finger, and above 120
   /// as neither.
   /// </summary>
   private const int MeetingHidKnuckleFingerMaxDiameterRaw = 120;

   /// <summary>Board settings: single-point writing, annotation from the board in desktop mode, layout 2 projected across.</summary>
   private bool _subBoardSinglePoint;
   private bool _subBoardAnnotationEnabled;
   private bool _layout2CrossProject;

   /// <summary>Hot-plug host of the USB/BLE/Wi-Fi boards (made in the window's constructor).</summary>
   private HidBoardInk.MainWindowHidInterconnectHost? _hidInterconnectHost;
   private bool _hasHidInterconnectLayout;
   private int _hidActivePageIndex;
   private bool _deferHidWritingPage;
   private int _hidLayoutApplySeq;
   private int _hidLayoutRefreshPass;
   private int _hidLayoutRefreshScheduled;
   /// <summary>Canvas size published for background-thread mapping (0 when none).</summary>
   private double _hidMapCanvasW;
   private double _hidMapCanvasH;
   private bool _hidZoomActive;

   /// <summary>Set (1) while contacts must go through the UI thread instead of background wet ink.</summary>
   private int _hidBlockBackgroundWetInk;
   private int _hidUiDryStrokeCount;
   private DispatcherTimer? _hidContactInactivityTimer;

   private int _hidEraserContactsLive;
   private bool _hidEraserSessionEligibleForPostGrace;
   private long _hidPostLargeEraserGraceUntilTick;
   private List<Stroke>? _hidEraserUndoBaseline;
   private bool _hidEraserUndoHadEffect;
   private HashSet<Stroke>? _hidSessionStartStrokeRefs;
   /// <summary>
   /// Created lazily by GetHidFittedRectSession.
   /// </summary>
   private HidFittedRectSession? _hidFittedRectSession;
   private bool _hidFittedFlushPending;
   /// <summary>
   /// Created lazily by GetMeetingHidReportedRectEraser from the current canvas and adapter
   /// getters.
   /// </summary>
   private MeetingHidReportedRectEraser? _meetingHidReportedRectEraser;

   /// <summary>
   /// A device whose path is a Wi-Fi path gets 1200 ms; any other device, including an index with
   /// no path, gets 400 ms.
   /// </summary>
   private int HidSyntheticUpTimeoutMs(int deviceIndex)
      => DeviceManager?.GetDevicePathByIndex(deviceIndex) is { } p
         && CalmeFen.HidDevice.WifiDeviceManager.IsWifiDevicePath(p)
            ? HidWifiContactSyntheticUpTimeoutMs
            : HidContactSyntheticUpTimeoutMs;

   /// <summary>
   /// For example, 40 (4.0 mm) is a fine pen, while 41 falls to the knuckle/finger range.
   /// </summary>
   private static bool IsMeetingHidFinePenDiameter(int contactSizeDeciMm)
      => contactSizeDeciMm <= MeetingHidFinePenDiameterRaw;

   private static bool IsMeetingHidKnuckleOrFinger(int contactSizeDeciMm)
      => contactSizeDeciMm > MeetingHidFinePenDiameterRaw
         && contactSizeDeciMm <= MeetingHidKnuckleFingerMaxDiameterRaw;

   /// <summary>
   /// All four conditions must hold: board annotation enabled, desktop mode, a visible floating
   /// window, and that window's HID ink ready.
   /// </summary>
   private bool IsClassroomDesktopHidSinkActive()
      => _subBoardAnnotationEnabled
         && _isInDesktopMode
         && _floatingIconWindow is { IsVisible: true } flt
         && flt.IsHidInkReady;

   /// <summary>
   /// A running meeting session turns off single-point writing whatever the board setting says.
   /// </summary>
   private bool IsHidSinglePointWriting()
      => !Volatile.Read(ref _meetingSessionActive) && _subBoardSinglePoint;

   /// <summary>
   /// Created once; its callbacks read the current sink at call time. The last callback reports
   /// whether the current HID canvas holds any strokes.
   /// </summary>
   private HidFittedRectSession GetHidFittedRectSession()
      => _hidFittedRectSession ??= new HidFittedRectSession(
         MapHidReportedEraserToCanvasDip,
         GetHidLayoutDipScale,
         HidFittedCanvasSize,
         () =>
         {
            var strokes = GetHidTouchCanvas()?.Strokes;
            return strokes != null && strokes.Count > 0;
         });

   private (double W, double H) HidFittedCanvasSize()
   {
      var canvas = GetHidTouchCanvas();
      double w = canvas?.ActualWidth ?? 0;
      double h = canvas?.ActualHeight ?? 0;
      // The published meeting map size may replace the canvas's actual size.
      UsePublishedMeetingMapSize(ref w, ref h);
      return (w, h);
   }

   private MeetingHidReportedRectEraser GetMeetingHidReportedRectEraser()
      => _meetingHidReportedRectEraser ??= new MeetingHidReportedRectEraser(
         GetHidTouchCanvas,
         GetHidTouchAdapter);

   /// <summary>
   /// Converts a reported eraser size in 0.1 mm to DIP. For example, rawW 100 (10 mm) on a 480
   /// mm-wide device mapped to 960 DIP gives 100*0.1*960/480 = 20 DIP. Without a physical size it
   /// uses 96/25.4 DIP per mm, so 10 mm is about 37.8 DIP. Results are at least 1, and non-positive
   /// input gives (0,0).
   /// </summary>
   private (double W, double H) MapHidReportedEraserToCanvasDip(
      int deviceIndex, int rawW, int rawH, double canvasW, double canvasH)
   {
      if (rawW <= 0 || rawH <= 0)
         return (0, 0);
      UsePublishedMeetingMapSize(ref canvasW, ref canvasH);
      double mapW = canvasW;
      double mapH = canvasH;
      // The device's content rectangle replaces the whole canvas when it is at least 1 DIP each
      // way.
      if (TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
             out _, out _, out double cw, out double ch)
          && cw >= 1 && ch >= 1)
      {
         mapW = cw;
         mapH = ch;
      }

      var phys = GetHidDevicePhysicalSizeMm(deviceIndex);
      if (phys.WidthMm > 0 && phys.HeightMm > 0 && mapW >= 1 && mapH >= 1)
      {
         double dw = rawW * 0.1 * mapW / phys.WidthMm;
         double dh = rawH * 0.1 * mapH / phys.HeightMm;
         return (Math.Max(dw, 1), Math.Max(dh, 1));
      }

      return (Math.Max(rawW * 0.1 * (96.0 / 25.4), 1),
              Math.Max(rawH * 0.1 * (96.0 / 25.4), 1));
   }

   /// <summary>
   /// Averages horizontal and vertical mm per DIP. For example, a 480x270 mm device over 960x540
   /// DIP gives 0.5*(0.5+0.5) = 0.5. Without a physical size it returns 25.4/96, about 0.265.
   /// </summary>
   private double HidMillimetersPerDip(int deviceIndex, double canvasW, double canvasH)
   {
      double mapW = canvasW;
      double mapH = canvasH;
      if (TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
             out _, out _, out double cw, out double ch)
          && cw >= 1 && ch >= 1)
      {
         mapW = cw;
         mapH = ch;
      }

      var phys = GetHidDevicePhysicalSizeMm(deviceIndex);
      if (phys.WidthMm > 0 && phys.HeightMm > 0 && mapW >= 1 && mapH >= 1)
         return 0.5 * (phys.WidthMm / mapW + phys.HeightMm / mapH);
      return 25.4 / 96.0;
   }

   /// <summary>
   /// Returns how much smaller the device's content rectangle is than the centred region fitted to
   /// its physical aspect, clamped to 0.05–1. For example, a region of 800x450 DIP and content of
   /// 400x225 gives 0.5. Any missing input gives 1.0.
   /// </summary>
   private double GetHidLayoutDipScale(int deviceIndex, double canvasW, double canvasH)
   {
      UsePublishedMeetingMapSize(ref canvasW, ref canvasH);
      var phys = GetHidDevicePhysicalSizeMm(deviceIndex);
      if (phys.WidthMm <= 0 || phys.HeightMm <= 0 || canvasW < 1 || canvasH < 1)
         return 1.0;
      var region = HidComputeCenteredRegion(0f, 0f, 1f, 1f,
         phys.WidthMm, phys.HeightMm, (float)canvasW, (float)canvasH);
      // The region's edges are 0–1 fractions, scaled here to canvas DIP.
      double dipW = (region.X1 - region.X0) * canvasW;
      double dipH = (region.Y1 - region.Y0) * canvasH;
      if (dipW < 1 || dipH < 1)
         return 1.0;
      if (!TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
             out _, out _, out double contentW, out double contentH)
          || contentW < 1 || contentH < 1)
         return 1.0;
      double scale = Math.Min(contentW / dipW, contentH / dipH);
      return scale < 0.05 ? 0.05 : (scale > 1.0 ? 1.0 : scale);
   }

   private (int WidthMm, int HeightMm) GetHidDevicePhysicalSizeMm(int deviceIndex)
   {
      // The lock guards `_hidSplitPhysicalSizes`; an unknown device yields (0,0), which callers
      // treat as having no physical size.
      lock (_hidSplitLock)
      {
         if (_hidSplitPhysicalSizes.TryGetValue(deviceIndex, out var mm))
            return mm;
      }

      return (0, 0);
   }

   private bool IsHidOverlaySinkActive() => IsMeetingHidCanvasReady() || IsClassroomDesktopHidSinkActive();

   private bool HidFittedEraserSinkOpen()
   {
      // In a meeting the meeting sink decides. Otherwise the main board is always open, and in
      // desktop mode the floating sink must be active.
      if (Volatile.Read(ref _meetingSessionActive))
         return IsMeetingHidSinkActive();
      return !_isInDesktopMode || IsClassroomDesktopHidSinkActive();
   }

   private void OnHidEraserHullReceived(int deviceIndex, CalmeFen.HidDevice.HidEraserHullFrame hull)
   {
      // With no open sink, all hull tracks are dropped, the session is discarded and the meeting
      // hull is hidden.
      if (!HidFittedEraserSinkOpen())
      {
         HidHullRectangleFit.FlushOriginal(GetEffectiveShareFolderPath());
         _hidHullRectTrack.Clear();
         _hidFittedRectSession?.Discard();
         _meetingWindow?.HideHidEraserHull();
         return;
      }

      bool meetingSink = IsMeetingHidSinkActive();

      // On lift, only this contact's track is removed, and the lift is noted to the session if it
      // was an eraser.
      if (!hull.Pressed)
      {
         HidHullRectangleFit.FlushOriginal(GetEffectiveShareFolderPath());
         _hidHullRectTrack.Remove(hull.ContactId);
         if (meetingSink)
            _meetingWindow?.HideHidEraserHull();
         var sessionLift = _hidFittedRectSession;
         if (_hidEraserContacts.Contains(hull.ContactId))
            sessionLift?.NoteEraserLifted(hull.ContactId);
         // The eraser preview is hidden only when no other eraser contact still shows an
         // unsuppressed preview.
         bool anyParamEraserActive = false;
         foreach (var cid in _hidEraserContacts)
         {
            if (cid == hull.ContactId)
               continue;
            if (sessionLift == null || !sessionLift.IsPreviewSuppressed(cid))
               anyParamEraserActive = true;
         }

         if (!anyParamEraserActive)
            HideHidTouchEraserPreview();
         return;
      }

      // Fewer than three vertices cannot form a hull, so the frame is ignored.
      if (hull.Vertices == null || hull.Vertices.Length < 3)
         return;

      var canvas = GetHidTouchCanvas();
      if (canvas == null)
         return;

      double canvasW = canvas.ActualWidth;
      double canvasH = canvas.ActualHeight;
      UsePublishedMeetingMapSize(ref canvasW, ref canvasH);
      if (canvasW < 1 || canvasH < 1)
         return;

      // `originalDip` keeps the device's normalized coordinates for NoteOriginal, while `dip`
      // holds the points mapped onto the canvas.
      var originalDip = new WpfPoint[hull.Vertices.Length];
      var dip = new WpfPoint[hull.Vertices.Length];
      for (int i = 0; i < hull.Vertices.Length; i++)
      {
         originalDip[i] = new WpfPoint(hull.Vertices[i].NormalizedX, hull.Vertices[i].NormalizedY);
         dip[i] = MapHidPointToMainCanvasCore(deviceIndex, hull.Vertices[i], canvasW, canvasH);
      }

      HidHullRectangleFit.NoteOriginal(hull.ContactId, originalDip);

      if (meetingSink)
         _meetingWindow?.ShowHidEraserHull(dip);

      // A missing track starts at its default value. TryFit updates it by ref, and it is stored
      // back only when a shape is fitted.
      _hidHullRectTrack.TryGetValue(hull.ContactId, out var track);
      var session = GetHidFittedRectSession();
      WpfPoint? touchAnchor = session.TryGetTouchAnchor(hull.ContactId, out var anchorPt) ? anchorPt : null;
      // The clip is the meeting writing rect if there is one, otherwise the device content rect,
      // otherwise the whole canvas.
      Rect writeClip = new(0, 0, canvasW, canvasH);
      if (TryGetMeetingWritingRect(deviceIndex, canvasW, canvasH, out var meetWrite))
         writeClip = meetWrite;
      else if (TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
                  out double cx, out double cy, out double cw, out double ch)
               && cw >= 1 && ch >= 1)
         writeClip = new Rect(cx, cy, cw, ch);
      var rect = HidHullRectangleFit.TryFit(dip, ref track, HidMillimetersPerDip(deviceIndex, canvasW, canvasH),
         touchAnchor, writeClip);
      // When no shape fits, the meeting's fit rectangle is hidden and no pulse is sent.
      if (rect == null)
      {
         if (meetingSink)
            _meetingWindow?.HideHidEraserFitRect();
         return;
      }

      _hidHullRectTrack[hull.ContactId] = track;
      if (meetingSink)
         _meetingWindow?.ShowHidEraserFitRect(rect);

      double width, height;
      // For a circle, the distance from corner 0 to the centre is the radius. For a rectangle,
      // corners 0–1 and 0–3 give the two sides. For example, corners (0,0), (40,0) and (0,20) give
      // 40 by 20.
      if (track.Circle)
      {
         double rad = Math.Sqrt(
            (rect[0].X - track.CenterX) * (rect[0].X - track.CenterX)
            + (rect[0].Y - track.CenterY) * (rect[0].Y - track.CenterY));
         width = height = 2 * rad;
      }
      else
      {
         width = Math.Sqrt((rect[0].X - rect[1].X) * (rect[0].X - rect[1].X) + (rect[0].Y - rect[1].Y) * (rect[0].Y - rect[1].Y));
         height = Math.Sqrt((rect[0].X - rect[3].X) * (rect[0].X - rect[3].X) + (rect[0].Y - rect[3].Y) * (rect[0].Y - rect[3].Y));
      }

      // The last argument says whether this contact is currently a registered eraser.
      var pulse = session.NoteFittedRect(hull.ContactId, width, height, track.ShownAngle,
         track.CenterX, track.CenterY, track.Circle, _hidEraserContacts.Contains(hull.ContactId));
      ApplyFittedPulse(in pulse);
   }

   /// <summary>HID 墨笔目标板：按当前场景选择输出板（会议板 / 桌面批注板 / 主板）。</summary>
   private InkCanvas? GetHidTouchCanvas()
   {
      // The order is meeting canvas, then floating desktop canvas, then the main target. The
      // adapter, wet plug-in and preview methods below repeat it.
      if (IsMeetingHidCanvasReady())
         return _meetingWindow!.HidInkCanvas;
      if (IsClassroomDesktopHidSinkActive())
         return _floatingIconWindow!.HidInkCanvas;
      return GetHidTargetInkCanvas();
   }

   /// <summary>与 <see cref="GetHidTouchCanvas"/> 同一输出板的编辑适配器。</summary>
   private InkCanvasStrokeAdapter? GetHidTouchAdapter()
   {
      if (IsMeetingHidCanvasReady())
         return _meetingWindow!.HidInkAdapter;
      if (IsClassroomDesktopHidSinkActive())
         return _floatingIconWindow!.HidInkAdapter;
      return GetInkAdapterForHid();
   }

   /// <summary>
   /// Picks the wet-ink plug-in of the same board as GetHidTouchCanvas.
   /// </summary>
   private XsWetInkStylusPlugIn? GetHidTouchWetPlugIn()
   {
      if (IsMeetingHidCanvasReady())
         return _meetingWindow!.HidWetInkPlugIn;
      if (IsClassroomDesktopHidSinkActive())
         return _floatingIconWindow!.HidWetInkPlugIn;
      return _mainWetInkPlugIn;
   }

   /// <summary>
   /// On the main board the preview is drawn through the eraser cursor visual as an HID contour.
   /// </summary>
   private void ShowHidTouchEraserPreview(InkEraserPreviewInfo info)
   {
      if (IsMeetingHidCanvasReady())
         _meetingWindow!.ShowHidEraserPreview(info);
      else if (IsClassroomDesktopHidSinkActive())
         _floatingIconWindow!.ShowHidEraserPreview(info);
      else
         UpdateEraserCursorVisual(info, hidContour: true);
   }

   private void HideHidTouchEraserPreview()
   {
      if (IsMeetingHidCanvasReady())
         _meetingWindow!.HideHidEraserPreview();
      else if (IsClassroomDesktopHidSinkActive())
         _floatingIconWindow!.HideHidEraserPreview();
      else
         CollapseMainInkEraserPreviewVisuals();
   }

   /// <summary>
   /// Returns a copy taken under the layout lock, so callers iterate without holding it.
   /// </summary>
   private List<(bool IsVertical, float Position01)> CopyHidDividerLinesSnapshot()
   {
      lock (_hidDeviceLayoutLock)
      {
         if (_hidDividerLines.Count == 0)
            return new List<(bool, float)>();
         return new List<(bool, float)>(_hidDividerLines);
      }
   }

   /// <summary>
   /// The host's size handler republishes the map size, reapplies zoom and redraws dividers on
   /// every resize.
   /// </summary>
   private void MainWindow_Loaded_HidLayout(object? sender, RoutedEventArgs e)
   {
      if (MainInkCanvasHost != null)
      {
         MainInkCanvasHost.SizeChanged += (_, _) =>
         {
            PublishHidMapCanvasSize();
            ApplyHidZoomRenderTransform();
            UpdateHidDividerVisuals();
         };
      }

      PublishHidMapCanvasSize();
      if (RootGrid != null)
      {
         RootGrid.SizeChanged += (_, _) => UpdatePagePreviewPanelMaxHeight();
      }
      RegisterPagePreviewDismissHandlers();
      // 加载完成后墨板区尺寸才就绪，补一次按设备重算布局。
      RefreshHidLayoutFromDevices();
      Dispatcher.BeginInvoke(new Action(UpdatePagePreviewPanelMaxHeight), DispatcherPriority.Loaded);
      EnsureRecordingIndicatorPrepared();
      EnsureHidContactInactivityTimer();
   }

   /// <summary>
   /// Safe to call repeatedly; the timer is created and started once and ticks every 100 ms.
   /// </summary>
   private void EnsureHidContactInactivityTimer()
   {
      if (_hidContactInactivityTimer != null)
         return;
      _hidContactInactivityTimer = new DispatcherTimer
      {
         Interval = TimeSpan.FromMilliseconds(100),
      };
      _hidContactInactivityTimer.Tick += HidContactInactivityTimer_Tick;
      _hidContactInactivityTimer.Start();
   }

   /// <summary>
   /// 当前可接收 HID 的墨板宽高（DIP），写入 <see cref="_hidMapCanvasW"/> 等，后台线程与 UI 一致：
   /// 会议中取会议窗口画布尺寸（不可接收时为 0）；桌面批注时取浮动窗口画布尺寸（未启用时为 0）；其余取 <see cref="MainInkCanvas"/>。
   /// </summary>
   private void PublishHidMapCanvasSize()
   {
      if (Volatile.Read(ref _meetingSessionActive))
      {
         if (IsMeetingHidSinkActive() && _meetingWindow != null
             && _meetingWindow.TryGetHidCanvasSize(out double mw, out double mh))
         {
            Volatile.Write(ref _hidMapCanvasW, mw);
            Volatile.Write(ref _hidMapCanvasH, mh);
         }
         else
         {
            Volatile.Write(ref _hidMapCanvasW, 0);
            Volatile.Write(ref _hidMapCanvasH, 0);
         }

         // The board glasses are refreshed whenever the meeting size is republished.
         UpdateMeetingBoardGlasses();
      }
      else if (_isInDesktopMode)
      {
         if (_subBoardAnnotationEnabled
             && _floatingIconWindow != null && _floatingIconWindow.TryGetHidCanvasSize(out double sw, out double sh))
         {
            Volatile.Write(ref _hidMapCanvasW, sw);
            Volatile.Write(ref _hidMapCanvasH, sh);
         }
         else
         {
            Volatile.Write(ref _hidMapCanvasW, 0);
            Volatile.Write(ref _hidMapCanvasH, 0);
         }
      }
      else
      {
         // Unlike the other branches, a missing or sub-1 DIP main canvas leaves the previously
         // published size unchanged.
         var canvas = MainInkCanvas;
         if (canvas == null)
            return;
         double w = canvas.ActualWidth;
         double h = canvas.ActualHeight;
         if (w < 1 || h < 1)
            return;
         Volatile.Write(ref _hidMapCanvasW, w);
         Volatile.Write(ref _hidMapCanvasH, h);
      }
   }



   /// <summary>
   /// 会议中在会议窗口上显示板面毛玻璃，按各设备内容区镂空（重合的矩形只取一个）；
   /// 非会议、桌面叠加或取不到投影尺寸时清除。
   /// </summary>
   private void UpdateMeetingBoardGlasses()
   {
      var mw = _meetingWindow;
      if (mw == null)
         return;
      if (!Volatile.Read(ref _meetingSessionActive) || mw.IsMeetingDesktopOverlay)
      {
         mw.ClearBoardGlasses();
         return;
      }

      if (!mw.TryGetHidProjectionSize(out var cw, out var ch))
      {
         mw.ClearBoardGlasses();
         return;
      }

      // Device keys are copied under the lock; content rectangles are computed after it is
      // released.
      List<int> indices = new();
      lock (_hidDeviceLayoutLock)
      {
         foreach (int k in _hidDeviceRegions.Keys)
            indices.Add(k);
      }

      var holes = new List<Rect>(indices.Count);
      foreach (int idx in indices)
      {
         if (!TryGetHidDeviceContentRectPx(idx, cw, ch, out double x, out double y, out double w, out double h)
             || w < 1 || h < 1)
            continue;
         var hole = new Rect(x, y, w, h);
         // A rectangle within 1 DIP of one already added on every edge is skipped, so overlapping
         // devices cut one hole.
         if (holes.Exists(existing => SameGlassRect(existing, hole)))
            continue;
         holes.Add(hole);
      }

      mw.ShowBoardGlasses(cw, ch, holes);
   }

   /// <summary>
   /// For example, (10,10,100,50) and (10.5,9.6,100.4,50.9) match, while a difference of exactly 1
   /// on any value does not.
   /// </summary>
   private static bool SameGlassRect(Rect a, Rect b)
      => Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) < 1
         && Math.Abs(a.Width - b.Width) < 1 && Math.Abs(a.Height - b.Height) < 1;

   private void HidContactInactivityTimer_Tick(object? sender, EventArgs e)
   {
      // Idle ticks return at once when no contacts and no live wet tails exist.
      if (_hidContacts.Count == 0 && _hidWetLive.IsEmpty)
         return;

      long now = Environment.TickCount64;
      var toEnd = new List<int>();

      foreach (var c in _hidContacts)
      {
         // Contacts with no activity record are skipped in this pass.
         if (!_hidContactActivity.TryGetValue(c, out var meta))
            continue;
         // 湿笔实时尾迹仍在刷新时视为笔仍在写。
         if (_hidWetLive.TryGetValue(c, out var wet)
             && now - wet.Tick <= HidSyntheticUpTimeoutMs(wet.DeviceIndex))
            continue;
         // For example, a wired contact last seen 450 ms ago exceeds 400 ms and is ended, while a
         // Wi-Fi contact lasts up to 1200 ms.
         if (now - meta.LastTick <= HidSyntheticUpTimeoutMs(meta.DeviceIndex))
            continue;
         toEnd.Add(c);
      }

      // Stale wet tails are ended even when their id is not in `_hidContacts`; the Contains check
      // keeps each id once.
      foreach (var kvp in _hidWetLive)
      {
         if (now - kvp.Value.Tick <= HidSyntheticUpTimeoutMs(kvp.Value.DeviceIndex))
            continue;
         if (!toEnd.Contains(kvp.Key))
            toEnd.Add(kvp.Key);
      }

      foreach (int id in toEnd)
      {
         int dev;
         double lx, ly;
         // The end point comes from the wet tail first, then the eraser's last sample, then the
         // dry ink live tip, then the stroke's last point, and otherwise (0,0).
         if (_hidWetLive.TryGetValue(id, out var wet))
         {
            dev = wet.DeviceIndex;
            lx = wet.X;
            ly = wet.Y;
         }
         else if (_hidContactActivity.TryGetValue(id, out var meta))
         {
            dev = meta.DeviceIndex;
            if (_hidEraserContacts.Contains(id)
                && _hidEraserLastSampleByContact.TryGetValue(id, out var sample))
            {
               lx = sample.X;
               ly = sample.Y;
            }
            else if (_hidStrokeByContact.TryGetValue(id, out var stroke) && stroke.StylusPoints.Count > 0)
            {
               var hidAdapter = GetHidTouchAdapter();
               if (hidAdapter != null
                   && hidAdapter.TryGetDryInkLiveTip(meta.DeviceIndex, id, out double tipX, out double tipY))
               {
                  lx = tipX;
                  ly = tipY;
               }
               else
               {
                  var last = stroke.StylusPoints[stroke.StylusPoints.Count - 1];
                  lx = last.X;
                  ly = last.Y;
               }
            }
            else
            {
               lx = ly = 0;
            }
         }
         else
         {
            // An id with neither a wet tail nor an activity record is not ended.
            continue;
         }

         HidTryEndContactUp(dev, id, lx, ly);
      }
   }

   /// <summary>
   /// Stores the device and the current tick that the inactivity timer compares against.
   /// </summary>
   private void HidTouchRefreshActivity(int deviceIndex, int contactId)
      => _hidContactActivity[contactId] = (deviceIndex, Environment.TickCount64);

   private void HidTouchRemoveActivity(int contactId)
      => _hidContactActivity.Remove(contactId);
}
