/*
 * Manages the meeting window's lifetime and keeps HID ink routing in step with it.
 * EnsureMeetingWindow creates the window once, passes in the current settings and forwards its
 * menu requests back to this window. CloseMeetingWindowOnExit tears it down at exit. The query
 * methods decide whether meeting ink may be used, each first reading _meetingSessionActive through
 * Volatile. Event hooks abort HID contacts and republish the canvas size when the meeting sink
 * changes, and an activation guard brings the meeting window forward whenever this window is
 * activated.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Drawing;
using System.Net.Http;
using QRCoder;
using DrawingImage = System.Drawing.Image;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using WindowsClipboard = System.Windows.Clipboard;
using ScreenRecorderLib;
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.PageImages;
using CalmeFen.Recording;
using CalmeFen.Selection;
using CalmeFen.Undo;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Creates the meeting window only once; later calls return at once, so settings changed
        /// afterwards are not pushed again by this method. Eraser threshold, radius, share options,
        /// cloud-board annotation and touch capability are copied in before any caller shows the
        /// window.
        /// </summary>
        private void EnsureMeetingWindow()
        {
            if (_meetingWindow != null)
            {
                return;
            }

            _meetingWindow = new MeetingWindow();
            _meetingWindow.SetMainScreenEraserThreshold(_mainScreenEraserSizeThreshold);
            _meetingWindow.SetEraserRadius(_eraserRadius);

            // Each request from the meeting window's menus is handled by a dialog or exit routine
            // on this window; exit goes through the path that skips the save prompt.
            _meetingWindow.DeviceConfigRequested += (_, _) => ShowMeetingDeviceConfigDialog();
            _meetingWindow.SettingsRequested += (_, _) => ShowMeetingSettingsDialog();
            _meetingWindow.AboutRequested += (_, _) => ShowMeetingAboutDialog();
            _meetingWindow.ExitRequested += (_, _) => ExitFromMeetingWithoutSavePrompt();
            _meetingWindow.SetShareOptions(_shareMode, GetEffectiveShareFolderPath());
            _meetingWindow.SetCloudBoardAnnotationEnabled(_cloudBoardAnnotationEnabled);
            _meetingWindow.SyncVerifiedTouchCapability(_allowSystemTouch);
            if (Icon != null)
            {
                _meetingWindow.Icon = Icon;
            }
        }

        /// <summary>
        /// The order matters: both unwire calls return early when _meetingWindow is null, so they
        /// must run before the field is cleared, or the event handlers would stay subscribed to the
        /// closing window.
        /// </summary>
        private void CloseMeetingWindowOnExit()
        {
            DisposeMeetingExplainPair();
            AbortAllHidTouchContactsForSinkSwitch();
            UnwireMeetingActivationGuard();
            UnwireMeetingHidCanvasSize();
            // The field is cleared and the session flag dropped before the window is closed, so
            // handlers and queries running during the close already see no active meeting.
            var meetingWindow = _meetingWindow;
            _meetingWindow = null;
            Volatile.Write(ref _meetingSessionActive, false);

            if (meetingWindow == null)
            {
                return;
            }

            // A failure in stopping the LAN share host or closing the window is logged and
            // swallowed so that application exit can continue.
            try
            {
                meetingWindow.StopShareLanHost();
                meetingWindow.CloseForAppExit();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Exit: Close meeting window", ex);
            }
        }

        internal bool IsMeetingSessionActive() => Volatile.Read(ref _meetingSessionActive);

        /// <summary>
        /// Gives a meeting window as owner only while a session is active and the window is
        /// visible; on false, owner is set to null and must not be used.
        /// </summary>
        internal bool TryGetMeetingAiOwnerWindow(out Window owner)
        {
            owner = null!;
            if (!Volatile.Read(ref _meetingSessionActive))
            {
                return false;
            }

            var meetingWindow = _meetingWindow;
            if (meetingWindow == null || !meetingWindow.IsVisible)
            {
                return false;
            }

            owner = meetingWindow;
            return true;
        }

        private bool IsMeetingHidCanvasReady()
        {
            if (!Volatile.Read(ref _meetingSessionActive))
            {
                return false;
            }

            var meetingWindow = _meetingWindow;
            return meetingWindow != null && meetingWindow.IsHidInkReady;
        }

        /// <summary>
        /// Meeting HID ink goes to the meeting window only when its canvas is ready, no
        /// post-meeting edit is open, and either the desktop overlay is off or cloud-board
        /// annotation is enabled. Example: with the overlay shown and annotation disabled, this
        /// returns false.
        /// </summary>
        private bool IsMeetingHidSinkActive()
        {
            if (!IsMeetingHidCanvasReady())
            {
                return false;
            }

            // _meetingWindow is read again into a local because IsMeetingHidCanvasReady does not
            // hand back the instance it checked.
            var meetingWindow = _meetingWindow;
            if (meetingWindow == null || meetingWindow.IsPostMeetingEditActive)
            {
                return false;
            }

            return !meetingWindow.IsMeetingDesktopOverlay || _cloudBoardAnnotationEnabled;
        }

        /// <summary>
        /// 监听会议窗口画布尺寸、overlay 与会后编辑切换。
        /// 切换 overlay 时中止 HID 接触，避免坐标系跳变误落笔。
        /// </summary>
        /// <summary>Set while the meeting window's canvas events are subscribed.</summary>
        private bool _meetingHidCanvasSizeHooked;

        /// <summary>Set while Activated is hooked to keep the meeting window in front.</summary>
        private bool _meetingActivationGuardHooked;

        /// <summary>
        /// The hooked flag stops a second call from subscribing the handlers twice, which would
        /// publish the canvas size twice for each event.
        /// </summary>
        private void WireMeetingHidCanvasSize()
        {
            if (_meetingHidCanvasSizeHooked || _meetingWindow == null)
            {
                return;
            }

            _meetingWindow.HidCanvasSizeChanged += MeetingWindow_HidCanvasSizeChanged;
            _meetingWindow.DesktopOverlaySinkChanged += MeetingWindow_DesktopOverlaySinkChanged;
            _meetingWindow.PostMeetingEditChanged += MeetingWindow_PostMeetingEditChanged;
            _meetingHidCanvasSizeHooked = true;
        }

        private void UnwireMeetingHidCanvasSize()
        {
            if (!_meetingHidCanvasSizeHooked || _meetingWindow == null)
            {
                return;
            }

            _meetingWindow.HidCanvasSizeChanged -= MeetingWindow_HidCanvasSizeChanged;
            _meetingWindow.DesktopOverlaySinkChanged -= MeetingWindow_DesktopOverlaySinkChanged;
            _meetingWindow.PostMeetingEditChanged -= MeetingWindow_PostMeetingEditChanged;
            _meetingHidCanvasSizeHooked = false;
        }

        /// <summary>
        /// Switching between overlay and board changes the coordinate space, so live HID contacts
        /// are aborted first; otherwise a stroke that is in progress would continue at mapped
        /// points that suddenly jump.
        /// </summary>
        private void MeetingWindow_DesktopOverlaySinkChanged(object? sender, EventArgs e)
        {
            AbortAllHidTouchContactsForSinkSwitch();
            if (Volatile.Read(ref _meetingSessionActive))
            {
                PublishHidMapCanvasSize();
            }
        }

        private void MeetingWindow_PostMeetingEditChanged(object? sender, EventArgs e)
        {
            AbortAllHidTouchContactsForSinkSwitch();
            if (Volatile.Read(ref _meetingSessionActive))
            {
                PublishHidMapCanvasSize();
            }
        }

        /// <summary>
        /// A plain size change keeps the current contacts and only republishes the map size, and
        /// only during an active session.
        /// </summary>
        private void MeetingWindow_HidCanvasSizeChanged(object? sender, EventArgs e)
        {
            if (Volatile.Read(ref _meetingSessionActive))
            {
                PublishHidMapCanvasSize();
            }
        }

        /// <summary>
        /// Uses its own flag, separate from the canvas hooks, so each pair of wire and unwire calls
        /// is idempotent on its own.
        /// </summary>
        private void WireMeetingActivationGuard()
        {
            if (_meetingActivationGuardHooked)
            {
                return;
            }

            Activated += MainWindow_Activated_KeepMeetingForeground;
            _meetingActivationGuardHooked = true;
        }

        private void UnwireMeetingActivationGuard()
        {
            if (!_meetingActivationGuardHooked)
            {
                return;
            }

            Activated -= MainWindow_Activated_KeepMeetingForeground;
            _meetingActivationGuardHooked = false;
        }

        /// <summary>
        /// Runs on every activation of this window; while a visible meeting window exists it parks
        /// the classroom window off screen and hands focus back to the meeting window or its
        /// desktop overlay.
        /// </summary>
        private void MainWindow_Activated_KeepMeetingForeground(object? sender, EventArgs e)
        {
            if (!Volatile.Read(ref _meetingSessionActive)
                || _meetingWindow == null
                || !_meetingWindow.IsVisible)
            {
                return;
            }

            // Each step has its own try, so a failure while parking does not stop the meeting
            // window from being activated.
            try
            {
                ParkClassroomOffScreenForMeeting();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: KeepMeetingForeground park", ex);
            }

            try
            {
                if (_meetingWindow.IsMeetingDesktopOverlay)
                {
                    _meetingWindow.ActivateDesktopOverlayIfShown();
                }
                else
                {
                    _meetingWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: KeepMeetingForeground activate", ex);
            }
        }
    }
}
