/*
 * Starts the WPF application and keeps it alive. A static constructor sets the stylus pointer
 * switch, and the instance constructor installs three process-wide exception loggers. Startup then
 * claims a named mutex; a second instance only brings the first forward and exits. The winning
 * instance shows a splash window and builds the main window later on the dispatcher. It keeps the
 * splash up for at least the minimum time, fades it out, and only then shows the main window and
 * subscribes to the update-ready prompt. Shutdown mode stays explicit until the main window is
 * assigned, so closing the splash never ends the process.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CalmeFen
{
    public partial class App : Application
    {
        const bool WpfEnablePointerStylus = true;

        /// <summary>
        /// Runs before the App instance exists, so the pointer-support switch is set before any
        /// window or input handling starts.
        /// </summary>
        static App()
        {
            try
            {
                AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.EnablePointerSupport", WpfEnablePointerStylus);
            }
            catch (Exception ex)
            {
                // A failure is only logged, and startup continues with WPF's default input stack.
                CrashLogger.Log("WpfStylusEnablePointerApply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Held in a static field for the whole process lifetime, so the named mutex is not
        /// collected and its name stays claimed.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        private const string SingleInstanceMutexName = "CalmeFen.SingleInstance";

        /// <summary>启动页至少停留时间（避免 MainWindow 快速初始化时启动页一闪而过）。</summary>
        const int SplashMinimumDisplayMs = 2000;
        /// <summary>启动页淡出动画时长（毫秒）。</summary>
        const int SplashFadeOutMs = 1000;

        private MainWindow _mainWindow;

        public App()
        {
            // Attached in the constructor so the loggers are active before the Startup event runs.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>已写入 crash-log 的 Dispatcher 层异常诊断次数。</summary>
        static int s_dispatcherUnhandledDiagLoggedCount;
        /// <summary>
        /// At most five dispatcher exceptions get the short stack diagnostic; the full LogException
        /// call below is not capped.
        /// </summary>
        const int DispatcherUnhandledDiagMaxLogCount = 5;

        static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var ex = e.Exception;
            // Only null references that come from WPF's pointer or touch input frames are marked
            // handled and dropped.
            if (IsWpfStylusPointerPromoteNullRef(ex))
            {
                // WPF 指针输入栈内部的空引用：吞掉以避免整个程序崩溃。
                e.Handled = true;
                return;
            }
            // Every other exception is logged and left with Handled false, so WPF's default
            // unhandled-exception behaviour still applies.
            LogDispatcherUnhandledDiagnosticsOnce(ex);
            CrashLogger.LogException("DispatcherUnhandledException", ex);
        }

        /// <summary>
        /// 前若干次 Dispatcher 异常：在 crash-log 记录类型、消息与 StackTrace 前几帧。
        /// </summary>
        static void LogDispatcherUnhandledDiagnosticsOnce(Exception ex)
        {
            // The atomic increment gives each caller a distinct number, and the count keeps rising
            // past the cap. For example, the sixth call gets n = 6 and returns without logging.
            int n = Interlocked.Increment(ref s_dispatcherUnhandledDiagLoggedCount);
            if (n > DispatcherUnhandledDiagMaxLogCount) return;
            try
            {
                string stack = ex.StackTrace ?? "(no stack)";
                // 只保留前 8 帧
                int cut = 0;
                int lines = 0;
                // Counts newlines until eight are seen, and cut ends up at the index of the
                // eighth. A ten-frame trace is cut just before that newline, which keeps eight
                // frames; a trace with fewer than eight newlines is kept whole.
                for (int i = 0; i < stack.Length && lines < 8; i++)
                {
                    if (stack[i] == '\n') { lines++; cut = i; }
                }
                if (cut > 0 && lines >= 8) stack = stack.Substring(0, cut);
                CrashLogger.Log($"[DispatcherUnhandledExDiag#{n}] type={ex.GetType().FullName} msg={ex.Message}\n{stack}");
            }
            catch (Exception) { /* 诊断失败不影响主流程 */ }
        }

        static bool IsWpfStylusPointerPromoteNullRef(Exception ex)
        {
            // Only a NullReferenceException can qualify, and it is matched by ordinal substrings
            // in its stack trace text.
            if (!(ex is NullReferenceException nre)) return false;
            var st = ex.StackTrace;
            if (string.IsNullOrEmpty(st)) return false;
            // Any frame inside the pointer logic matches on its own. Otherwise one of the
            // promotion, device or provider frames must appear, or a TouchDevice frame together
            // with an OnDeactivate frame.
            if (st.IndexOf("StylusPointer.PointerLogic", StringComparison.Ordinal) >= 0) return true;
            return st.IndexOf("PromotePreviewToMain", StringComparison.Ordinal) >= 0
                || st.IndexOf("PromoteMainToOther", StringComparison.Ordinal) >= 0
                || st.IndexOf("PromoteMainToMouse", StringComparison.Ordinal) >= 0
                || st.IndexOf("PromoteMainToTouch", StringComparison.Ordinal) >= 0
                || st.IndexOf("PointerStylusDevice", StringComparison.Ordinal) >= 0
                || st.IndexOf("PointerStylusPlugInManager", StringComparison.Ordinal) >= 0
                || st.IndexOf("HwndPointerInputProvider", StringComparison.Ordinal) >= 0
                || (st.IndexOf("TouchDevice", StringComparison.Ordinal) >= 0 && st.IndexOf(".OnDeactivate", StringComparison.Ordinal) >= 0);
        }

        static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            CrashLogger.LogException("UnobservedTaskException", e.Exception);
            // Marks the exception as observed after it has been logged.
            e.SetObserved();
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                CrashLogger.LogException("UnhandledException", ex);
            }

            // Written even when the exception object is not an Exception, so the terminating flag
            // is always recorded.
            CrashLogger.Log($"AppDomain unhandled IsTerminating={e.IsTerminating}");
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            // The mutex is created with initial ownership requested. createdNew is false when
            // another process already holds this name.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                // The second instance returns here before any splash or main window is created.
                ActivateExistingInstance();
                Shutdown();
                return;
            }

            // The case-insensitive --startup flag is passed to the MainWindow constructor.
            bool startWithDesktopMode = e.Args != null && e.Args.Any(a =>
                    string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

            ShutdownMode savedShutdownMode = ShutdownMode;
            // With explicit shutdown, closing the splash or having no main window yet cannot end
            // the app. The saved mode is restored if main-window construction fails.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            UiFlow.Register();

            // 加载启动页所需的本地化配置。
            Localizer.LoadForStartupSplash();
            // 配置为以会议模式启动时使用会议启动页。
            var splash = Localizer.TryPeekStartInMeetingFromStartupConfig()
                ? (Window)new MeetingSplashWindow()
                : new SplashWindow();
            // The splash is shown before the deferred main-window work below is queued, so it can
            // render its first frame.
            splash.Show();
            WatchSplashForUpdate(splash);

            // 重负载的主窗口构造放到启动页首帧之后，确保启动页保持响应。
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                try
                {
                    // The construction time is subtracted from the minimum splash time. For
                    // example, a 600 ms build leaves 1400 ms on the timer, while a 2500 ms build
                    // gives -500 and shows the main window at once.
                    var sw = Stopwatch.StartNew();
                    _mainWindow = new MainWindow(startWithDesktopMode);
                    var remainingMs = SplashMinimumDisplayMs - (int)sw.ElapsedMilliseconds;
                    if (remainingMs > 0)
                    {
                        // A one-shot timer that stops itself on its first Tick.
                        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(remainingMs) };
                        timer.Tick += (_, _) =>
                        {
                            timer.Stop();
                            ShowMainThenHideSplash(splash);
                        };
                        timer.Start();
                    }
                    else
                    {
                        ShowMainThenHideSplash(splash);
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the saved shutdown mode is restored, the splash is closed with
                    // errors ignored, and the app shuts down.
                    ShutdownMode = savedShutdownMode;
                    try { splash.Close(); } catch { }
                    CrashLogger.LogException("App: startup MainWindow after splash", ex);
                    Shutdown();
                }
            }));
        }

        /// <summary>监听 <see cref="AppUpdateService"/>：有新版时在启动页显示提示。</summary>
        static void WatchSplashForUpdate(Window splash)
        {
            // When updates are disabled, no handler is attached and no check is started.
            if (!AppUpdateService.IsEnabled)
                return;

            void onChanged()
            {
                // Changed may be raised off the UI thread, so the handler re-posts itself onto the
                // splash's dispatcher.
                if (!splash.Dispatcher.CheckAccess())
                {
                    splash.Dispatcher.BeginInvoke(new Action(onChanged));
                    return;
                }

                var v = AppUpdateService.Current;
                bool updateAvailable = v.Phase is AppUpdatePhase.Available or AppUpdatePhase.ReadyToInstall;
                // A hint is shown only in the Available or ReadyToInstall phase, and only when the
                // remote version is non-empty.
                if (!updateAvailable || string.IsNullOrEmpty(v.RemoteVersion)) return;

                if (splash is SplashWindow sw)
                    sw.ShowUpdateAvailable(v.RemoteVersion);
                else if (splash is MeetingSplashWindow msw)
                    msw.ShowUpdateAvailable(v.RemoteVersion);
            }

            AppUpdateService.Changed += onChanged;
            // Unsubscribes when the splash closes, so the static event no longer reaches a closed
            // window.
            splash.Closed += (_, _) => AppUpdateService.Changed -= onChanged;

            // 与启动页并行检查更新。
            AppUpdateService.CheckDailyAsync();
        }

        void OnUpdateInstallReady()
        {
            // Queues the prompt onto the App's dispatcher so it runs on the UI thread.
            Dispatcher.BeginInvoke(new Action(PromptInstallDownloadedUpdate));
        }

        void PromptInstallDownloadedUpdate()
        {
            // There is nothing to prompt before the main window exists.
            if (_mainWindow == null) return;
            var meetingAbout = Windows.OfType<MeetingAboutWindow>().FirstOrDefault(w => w.IsVisible);
            var settings = Windows.OfType<SoftwareSettingsDialog>().FirstOrDefault(w => w.IsVisible);
            bool meetingSessionActive = _mainWindow.IsMeetingSessionActive();
            // The owner is chosen in this order: a visible meeting About window, then the meeting
            // session window, then a visible settings dialog, then the main window.
            var owner = meetingAbout as Window
                ?? _mainWindow.TryGetMeetingSessionWindow()
                ?? settings as Window
                ?? _mainWindow;

            string body = string.Format(Localizer.GetString("settings.about_update_ready"),
                AppUpdateService.Current.RemoteVersion);
            string title = Localizer.GetString("settings.about_update_ready_title");
            // The meeting-style prompt is used during a meeting session or while the meeting About
            // window is visible; otherwise the standard app prompt is used.
            var result = meetingSessionActive || meetingAbout != null
                ? MeetingGlassPrompt.ShowYesNo(owner, title, body)
                : Prompt.AppPrompt.Show(owner, body, title,
                    MessageBoxButton.YesNo, MessageBoxImage.Information, Prompt.PromptVisualTone.Standard);
            if (result != MessageBoxResult.Yes)
                return;

            // Nothing more happens unless the user chose Yes and the downloaded installer
            // launched.
            if (!AppUpdateService.TryLaunchDownloaded())
                return;
            // The visible window that accepts the update takes over the follow-up; if there is
            // none, the main window is asked to exit.
            if (meetingAbout != null && meetingAbout.IsVisible)
                meetingAbout.AcceptDownloadedUpdate();
            else if (settings != null && settings.IsVisible)
                settings.AcceptDownloadedUpdate();
            else
                _mainWindow.RequestExitAfterUpdate();
        }

        private void ShowMainThenHideSplash(Window splash)
        {
            // MainWindow is assigned before OnMainWindowClose takes effect, so from now on closing
            // the main window ends the app.
            MainWindow = _mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            FadeOutSplashAndShowMain(splash);
        }

        private void FadeOutSplashAndShowMain(Window splash)
        {
            // Fades opacity from 1 to 0 over SplashFadeOutMs with a cubic ease-in.
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(SplashFadeOutMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // The main window is shown only when the fade completes, after the splash has been
            // closed.
            fadeOut.Completed += (_, _) =>
            {
                try
                {
                    splash.Close();
                }
                catch { }

                try
                {
                    _mainWindow.Show();
                    _mainWindow.Activate();
                    // Subscribed only once the main window is up, so the install prompt always has
                    // a window to own it.
                    AppUpdateService.InstallReady += OnUpdateInstallReady;
                    // A download that finished while the splash showed raised InstallReady before this hook.
                    if (AppUpdateService.Current.Phase == AppUpdatePhase.ReadyToInstall)
                        OnUpdateInstallReady();
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("App: show MainWindow after splash", ex);
                    // A main window that never showed leaves nothing to close, so the app ends here.
                    if (!_mainWindow.IsVisible)
                        Shutdown();
                }
            };

            splash.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>若已有本程序另一实例运行，激活其主窗口。</summary>
        private static void ActivateExistingInstance()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                // Finds other processes with the same name that have a main window handle.
                var others = Process.GetProcessesByName(current.ProcessName)
                    .Where(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero)
                    .ToList();
                foreach (var p in others)
                {
                    try
                    {
                        // Stops after the first call that does not throw; the return value of
                        // SetForegroundWindow is not checked.
                        NativeMethods.SetForegroundWindow(p.MainWindowHandle);
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException($"App: ActivateExistingInstance", ex);
            }
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);
        }
    }
}
