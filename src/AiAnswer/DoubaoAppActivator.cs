/*
 * Controls the Doubao desktop process from outside through Win32. It finds the process by name,
 * collects its visible, non-empty top-level windows with EnumWindows, and either closes them by
 * posting WM_CLOSE, which leaves the app in the tray, or raises them through forced foreground
 * activation. Launching uses a fixed per-user executable path, then waits for the process and
 * closes its startup windows. Each method looks up the processes again and disposes the Process
 * objects it gets, so nothing is cached between calls. Every wait is a blocking Thread.Sleep on
 * the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace CalmeFen.AiAnswer;

/// <summary>启动、唤起、隐藏豆包桌面端窗口，并调整手写板与豆包窗口的 Z 序。</summary>
internal static class DoubaoAppActivator
{
	/// <summary>向豆包进程的所有可见顶层窗口投递 WM_CLOSE。</summary>
	private static void CloseAllVisibleDoubaoWindows(string processNameWithoutExtension)
	{
		// This works on a snapshot taken now, and PostMessage returns without waiting, so windows
		// can still be visible right after this loop; callers sleep before they recheck.
		foreach (nint hwnd in CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension))
		{
			PostMessage(hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
		}
	}

	public static bool IsDoubaoRunning(string processNameWithoutExtension = "Doubao")
	{
		// The array is declared outside try so the finally block can dispose every returned
		// Process, including when the lookup throws.
		Process[]? procs = null;
		try
		{
			procs = Process.GetProcessesByName(processNameWithoutExtension);
			return procs.Length > 0;
		}
		finally
		{
			if (procs is not null)
			{
				foreach (Process process in procs)
				{
					process.Dispose();
				}
			}
		}
	}

	/// <summary>进入贴图识别前：豆包已运行则关闭可见窗口；未运行则拉起并等待后再关窗。</summary>
	public static bool EnsureDoubaoReadyForSnipping(string processNameWithoutExtension = "Doubao")
	{
		if (!IsDoubaoRunning(processNameWithoutExtension))
		{
			// The launch path already ends by closing the startup windows, so no separate close
			// step follows here.
			return TryLaunchDoubaoToTrayIfNotRunning(processNameWithoutExtension);
		}

		// This returns true without checking that the windows actually closed.
		CloseAllVisibleDoubaoWindows(processNameWithoutExtension);
		return true;
	}

	/// <summary>未运行则拉起豆包，等待进程出现后关闭其可见窗口，使其留在托盘。</summary>
	public static bool TryLaunchDoubaoToTrayIfNotRunning(string processNameWithoutExtension = "Doubao")
	{
		if (IsDoubaoRunning(processNameWithoutExtension))
		{
			// A process that is already running returns true at once and its windows are left as
			// they are, unlike in EnsureDoubaoReadyForSnipping.
			return true;
		}

		if (!TryStartDoubaoExecutable(processNameWithoutExtension))
		{
			return false;
		}

		if (!WaitForDoubaoProcess(processNameWithoutExtension))
		{
			return false;
		}

		WaitForDoubaoMainWindowAndClose(processNameWithoutExtension);
		// The final recheck makes the result report whether the process is still present after the
		// window-closing phase.
		return IsDoubaoRunning(processNameWithoutExtension);
	}

	/// <summary>快捷键唤醒 AI：未运行时拉起并收起主窗口；仍不可用则提示。</summary>
	public static void TryAiWakeFromShortcut(string processNameWithoutExtension = "Doubao")
	{
		if (TryLaunchDoubaoToTrayIfNotRunning(processNameWithoutExtension))
		{
			return;
		}

		// This is reached when the executable cannot be resolved or started, or the process did
		// not appear within the wait.
		ShowDoubaoAppNotRunningPrompt();
	}

	/// <summary>在主窗口上提示豆包未运行。</summary>
	public static void ShowDoubaoAppNotRunningPrompt()
	{
		Window? owner = Application.Current?.MainWindow;
		// Without a main window there is no owner for the prompt, so nothing is shown.
		if (owner is null)
		{
			return;
		}

		Prompt.AppPrompt.Show(
			owner,
			Localizer.GetString("message.doubao_app_not_running"),
			Localizer.GetString("window.ai_answer"),
			MessageBoxButton.OK,
			MessageBoxImage.Information,
			Prompt.PromptVisualTone.Standard);

		// The owner is re-activated after Show returns, and any failure to activate is swallowed.
		try
		{
			owner.Activate();
		}
		catch
		{
		}
	}

	/// <summary>豆包进程是否有可见的顶层窗口。</summary>
	public static bool IsDoubaoAiPopupVisible(string processNameWithoutExtension = "Doubao")
	{
		return CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count > 0;
	}

	/// <summary>关闭豆包的可见窗口；返回 <see langword="true"/> 表示关闭后已无可见窗口。</summary>
	public static bool TryHideDoubaoAiPopupViaHotkey(string processNameWithoutExtension = "Doubao")
	{
		// A result of false covers two cases: nothing was visible, or windows were still visible
		// after the wait.
		if (CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count == 0)
		{
			return false;
		}

		CloseAllVisibleDoubaoWindows(processNameWithoutExtension);
		// The posted WM_CLOSE messages get 500 ms to be handled before the recheck.
		Thread.Sleep(500);
		return CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count == 0;
	}

	private static List<VisibleTopLevelWindow> CollectVisibleDoubaoTopLevelWindows(string processNameWithoutExtension)
	{
		Process[]? procs = null;
		try
		{
			procs = Process.GetProcessesByName(processNameWithoutExtension);
			if (procs.Length == 0)
			{
				return [];
			}

			// Windows are matched to processes by owning process ID. An empty ID set yields an
			// empty list without enumerating windows.
			HashSet<uint> processIds = CollectProcessIds(procs);
			return processIds.Count == 0 ? [] : CollectVisibleTopLevelWindows(processIds);
		}
		finally
		{
			if (procs is not null)
			{
				foreach (Process proc in procs)
				{
					proc.Dispose();
				}
			}
		}
	}

	private static List<nint> CollectVisibleDoubaoTopLevelHwnds(string processNameWithoutExtension)
	{
		List<VisibleTopLevelWindow> windows = CollectVisibleDoubaoTopLevelWindows(processNameWithoutExtension);
		List<nint> hwnds = new(windows.Count);
		foreach (VisibleTopLevelWindow window in windows)
		{
			hwnds.Add(window.Hwnd);
		}

		return hwnds;
	}

	/// <summary>取豆包的可见顶层窗口：前台窗口属于豆包则用它，否则取面积最大的可见窗口。</summary>
	internal static bool TryGetVisibleTopLevelForProcess(string processNameWithoutExtension, out nint hwnd)
	{
		hwnd = IntPtr.Zero;
		Process[]? procs = null;
		try
		{
			procs = Process.GetProcessesByName(processNameWithoutExtension);
			if (procs.Length == 0)
			{
				return false;
			}

			HashSet<uint> processIds = CollectProcessIds(procs);
			if (processIds.Count == 0)
			{
				return false;
			}

			// The foreground window takes priority, so an active Doubao window is kept over a
			// larger window in the background.
			nint fg = GetForegroundWindow();
			if (fg != IntPtr.Zero && IsWindowVisible(fg))
			{
				GetWindowThreadProcessIdNative(fg, out int fgPid);
				if (processIds.Contains((uint)fgPid))
				{
					hwnd = fg;
					return true;
				}
			}

			nint best = IntPtr.Zero;
			long bestArea = 0;
			// The filters are the same as in CollectVisibleTopLevelWindows. Example: an 800x600
			// window (480000) beats a 400x300 one (120000). On equal area the window enumerated
			// first stays, because the comparison is strict.
			EnumWindows((nint h, nint _) =>
			{
				if (!IsWindowVisible(h))
				{
					return true;
				}

				GetWindowThreadProcessIdNative(h, out int pid);
				if (!processIds.Contains((uint)pid))
				{
					return true;
				}

				if (!GetWindowRect(h, out RECT r))
				{
					return true;
				}

				long w = r.Right - r.Left;
				long hgt = r.Bottom - r.Top;
				if (w <= 0 || hgt <= 0)
				{
					return true;
				}

				long area = w * hgt;
				if (area > bestArea)
				{
					bestArea = area;
					best = h;
				}

				// Returning true continues the enumeration, so every top-level window is examined.
				return true;
			}, IntPtr.Zero);

			// When no window qualifies, hwnd stays zero and the method returns false.
			if (best == IntPtr.Zero)
			{
				return false;
			}

			hwnd = best;
			return true;
		}
		finally
		{
			if (procs is not null)
			{
				foreach (Process proc in procs)
				{
					proc.Dispose();
				}
			}
		}
	}

	/// <summary>把手写板窗口放到 <paramref name="partnerHwnd"/> 之下（不移动、不缩放、不激活）。</summary>
	internal static bool TryPlaceBoardBehindPartner(nint boardHwnd, nint partnerHwnd)
	{
		// Zero handles, or the same handle twice, cannot form a valid pair.
		if (boardHwnd == IntPtr.Zero || partnerHwnd == IntPtr.Zero)
		{
			return false;
		}

		if (boardHwnd == partnerHwnd)
		{
			return false;
		}

		// SetWindowPos is skipped when the order is already right, which avoids a needless Z-order
		// change.
		if (IsPartnerAlreadyAboveBoard(partnerHwnd, boardHwnd))
		{
			return true;
		}

		// Passing the partner as hWndInsertAfter puts the board directly beneath it. The zero
		// position and size are ignored because of the no-move and no-size flags.
		return SetWindowPos(boardHwnd, partnerHwnd, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
	}

	internal static bool IsPartnerAlreadyAboveBoard(nint partnerHwnd, nint boardHwnd)
	{
		return IsWindowAboveInZOrder(partnerHwnd, boardHwnd);
	}

	//
	// 贴图后唤起豆包 AI：若豆包已在前台或位于手写板之上，则只把其窗口切到前台；
	// 否则发送 Alt+空格并检查豆包窗口是否出现。
	//
	public static bool TryActivateAfterSnip(
		string processNameWithoutExtension = "Doubao",
		nint boardHwndForSkipHotkeyWhenDoubaoOnTop = 0)
	{
		Process[]? procs = null;
		try
		{
			procs = Process.GetProcessesByName(processNameWithoutExtension);
			if (procs.Length == 0)
			{
				return false;
			}

			HashSet<uint> doubaoProcessIds = CollectProcessIds(procs);
			if (doubaoProcessIds.Count == 0)
			{
				return false;
			}

			// This picks the process used for the final foreground check: the first one with a
			// main window, or else the first whose Id could be read.
			uint pid = 0;
			foreach (Process proc in procs)
			{
				try
				{
					// Refresh discards cached process info so that MainWindowHandle is read fresh.
					// A process that throws is skipped.
					proc.Refresh();
					if (pid == 0)
					{
						pid = (uint)proc.Id;
					}
					if (proc.MainWindowHandle != IntPtr.Zero)
					{
						pid = (uint)proc.Id;
						break;
					}
				}
				catch
				{
				}
			}

			// This covers processes whose Refresh threw before their Id was read. HashSet order is
			// unspecified, so which ID is taken is arbitrary.
			if (pid == 0)
			{
				foreach (uint candidate in doubaoProcessIds)
				{
					pid = candidate;
					break;
				}
			}

			// The hotkey is skipped when a board handle is given and Doubao either has focus or
			// sits above the board. The existing window is then brought forward after 200 ms, and
			// true is returned even if no window is found.
			if (boardHwndForSkipHotkeyWhenDoubaoOnTop != IntPtr.Zero
				&& ShouldSkipAltSpaceHotkey(processNameWithoutExtension, boardHwndForSkipHotkeyWhenDoubaoOnTop, doubaoProcessIds))
			{
				Thread.Sleep(200);
				if (TryGetVisibleTopLevelForProcess(processNameWithoutExtension, out nint existingHwnd))
				{
					TryBringForeground(existingHwnd);
				}

				return true;
			}

			// A 500 ms pause comes before the hotkey path, which first checks for windows that are
			// already visible before it sends any keys.
			Thread.Sleep(500);
			return TryShowDoubaoAiPopupViaHotkey(processNameWithoutExtension, doubaoProcessIds, pid);
		}
		catch
		{
			// Any exception reports failure here, and finally still disposes the processes.
			return false;
		}
		finally
		{
			if (procs is not null)
			{
				foreach (Process proc in procs)
				{
					proc.Dispose();
				}
			}
		}
	}

	private static bool TryStartDoubaoExecutable(string processNameWithoutExtension)
	{
		string? exe = TryResolveDoubaoExecutablePath(processNameWithoutExtension);
		if (exe is null)
		{
			return false;
		}

		try
		{
			// If the path has no directory part, the executable path itself is used as the working
			// directory.
			string? workDir = Path.GetDirectoryName(exe);
			ProcessStartInfo psi = new(exe)
			{
				UseShellExecute = true,
				WorkingDirectory = string.IsNullOrEmpty(workDir) ? exe : workDir,
			};
			// Success means only that Process.Start did not throw; the started Process object is
			// not kept.
			Process.Start(psi);
			return true;
		}
		catch
		{
			return false;
		}
	}

	private static bool WaitForDoubaoProcess(string processNameWithoutExtension)
	{
		// This polls every 200 ms for up to 15 s on the monotonic 64-bit tick count. One last
		// check after the deadline catches a process that appeared during the final sleep.
		long deadline = Environment.TickCount64 + 15_000;
		while (Environment.TickCount64 < deadline)
		{
			if (IsDoubaoRunning(processNameWithoutExtension))
			{
				return true;
			}

			Thread.Sleep(200);
		}

		return IsDoubaoRunning(processNameWithoutExtension);
	}

	private static void WaitForDoubaoMainWindowAndClose(string processNameWithoutExtension)
	{
		// The main window gets a fixed 2 s head start. Then come up to 8 close rounds, 250 ms
		// apart, with no sleep after the last: at most 2 + 7×0.25 = 3.75 s before the trailing 500
		// ms.
		Thread.Sleep(2000);
		for (int attempt = 0; attempt < 8; attempt++)
		{
			CloseAllVisibleDoubaoWindows(processNameWithoutExtension);
			// The loop stops early once a close round leaves no visible window.
			if (CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count == 0)
			{
				break;
			}

			if (attempt + 1 < 8)
			{
				Thread.Sleep(250);
			}
		}

		Thread.Sleep(500);
	}

	private static bool TryShowDoubaoAiPopupViaHotkey(
		string processNameWithoutExtension,
		HashSet<uint> processIds,
		uint pidForForegroundCheck)
	{
		// An already visible window gets no keystroke; it is only restored and focused.
		if (CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count > 0)
		{
			TryBringVisibleDoubaoToForeground(processNameWithoutExtension);
			return true;
		}

		// Alt+Space is synthesized for the whole system, followed by a 1 s wait for a window to
		// appear.
		SendAltSpaceKeybd();
		Thread.Sleep(1000);
		if (CollectVisibleDoubaoTopLevelHwnds(processNameWithoutExtension).Count > 0)
		{
			TryBringVisibleDoubaoToForeground(processNameWithoutExtension);
			return true;
		}

		// As a last resort, success means the foreground window belongs to the chosen pid. Only
		// that one process is compared, not the whole set.
		return IsForegroundOwnedByProcess(pidForForegroundCheck);
	}

	private static void TryBringVisibleDoubaoToForeground(string processNameWithoutExtension)
	{
		if (!TryGetVisibleTopLevelForProcess(processNameWithoutExtension, out nint hwnd))
		{
			return;
		}

		// A minimized window is restored first, and TryBringForeground then handles focus.
		if (IsIconic(hwnd))
		{
			ShowWindow(hwnd, SW_RESTORE);
		}

		TryBringForeground(hwnd);
	}

	private static List<VisibleTopLevelWindow> CollectVisibleTopLevelWindows(HashSet<uint> processIds)
	{
		List<VisibleTopLevelWindow> visible = [];
		EnumWindows((nint h, nint _) =>
		{
			if (!IsWindowVisible(h))
			{
				return true;
			}

			GetWindowThreadProcessIdNative(h, out int pid);
			if (!processIds.Contains((uint)pid))
			{
				return true;
			}

			if (!GetWindowRect(h, out RECT r))
			{
				return true;
			}

			long w = r.Right - r.Left;
			long hgt = r.Bottom - r.Top;
			if (w <= 0 || hgt <= 0)
			{
				return true;
			}

			// The area is computed as long, so width times height cannot overflow int.
			visible.Add(new VisibleTopLevelWindow(h, w * hgt));
			return true;
		}, IntPtr.Zero);
		return visible;
	}

	/// <summary>重新枚举豆包进程 ID；当前无进程时沿用传入的集合。</summary>
	private static HashSet<uint> RefreshDoubaoProcessIds(string processNameWithoutExtension, HashSet<uint>? processIds)
	{
		Process[]? procs = null;
		try
		{
			procs = Process.GetProcessesByName(processNameWithoutExtension);
			if (procs.Length == 0)
			{
				return processIds ?? [];
			}

			return CollectProcessIds(procs);
		}
		finally
		{
			if (procs is not null)
			{
				foreach (Process proc in procs)
				{
					proc.Dispose();
				}
			}
		}
	}

	private static HashSet<uint> CollectProcessIds(IEnumerable<Process> processes)
	{
		HashSet<uint> ids = [];
		foreach (Process proc in processes)
		{
			try
			{
				// Reading Id can throw for a process that has exited; such a process is skipped,
				// so the set can be smaller than the input.
				ids.Add((uint)proc.Id);
			}
			catch
			{
			}
		}

		return ids;
	}

	private static void SendAltSpaceKeybd()
	{
		// The order is Alt down, Space down, Space up, Alt up. This yields the Alt+Space chord and
		// leaves Alt released.
		keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
		keybd_event(VK_SPACE, 0, 0, UIntPtr.Zero);
		keybd_event(VK_SPACE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
		keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
	}

	private static bool IsForegroundOwnedByProcess(uint processId)
	{
		nint fg = GetForegroundWindow();
		if (fg == IntPtr.Zero)
		{
			return false;
		}

		GetWindowThreadProcessIdNative(fg, out int owner);
		// An int compared with a uint widens both to long, so a negative owner ID never matches.
		return owner == processId;
	}

	private static bool IsForegroundOwnedByAnyProcess(HashSet<uint> processIds)
	{
		// A null or empty set returns false without querying the foreground window.
		if (processIds is null || processIds.Count == 0)
		{
			return false;
		}

		nint fg = GetForegroundWindow();
		if (fg == IntPtr.Zero)
		{
			return false;
		}

		GetWindowThreadProcessIdNative(fg, out int owner);
		return processIds.Contains((uint)owner);
	}

	/// <summary>从 <paramref name="windowBelow"/> 沿 Z 序向上查找，遇到 <paramref name="windowAbove"/> 则为 true。</summary>
	private static bool IsWindowAboveInZOrder(nint windowAbove, nint windowBelow)
	{
		if (windowAbove == IntPtr.Zero || windowBelow == IntPtr.Zero || windowAbove == windowBelow)
		{
			return false;
		}

		// GW_HWNDPREV steps toward the top of the Z order, so meeting windowAbove proves it is
		// higher. The walk is capped at 8192 steps.
		nint next = GetWindow(windowBelow, GwHwndPrev);
		for (int i = 0; i < 8192 && next != IntPtr.Zero; next = GetWindow(next, GwHwndPrev), i++)
		{
			if (next == windowAbove)
			{
				return true;
			}
		}

		return false;
	}

	private static bool ShouldSkipAltSpaceHotkey(
		string processNameWithoutExtension,
		nint boardHwnd,
		HashSet<uint> doubaoProcessIds)
	{
		// Doubao holding focus is enough to skip the hotkey, whatever the board's position.
		if (IsForegroundOwnedByAnyProcess(doubaoProcessIds))
		{
			return true;
		}

		if (boardHwnd == IntPtr.Zero)
		{
			return false;
		}

		// foregroundHwnd receives the foreground Doubao window if there is one, otherwise its
		// largest visible window.
		if (!TryGetVisibleTopLevelForProcess(processNameWithoutExtension, out nint foregroundHwnd))
		{
			return false;
		}

		return IsWindowAboveInZOrder(foregroundHwnd, boardHwnd);
	}

	private static void TryBringForeground(nint hwnd)
	{
		nint fg = GetForegroundWindow();
		// SetForegroundWindow is restricted for threads that do not own the foreground. Attaching
		// this thread's input to the foreground and target threads lets the focus change through.
		uint ourTid = GetCurrentThreadId();
		uint fgTid = fg != IntPtr.Zero ? GetWindowThreadProcessIdNative(fg, out _) : 0;
		uint targetTid = GetWindowThreadProcessIdNative(hwnd, out _);
		try
		{
			if (fgTid != 0 && fgTid != ourTid)
			{
				AttachThreadInput(ourTid, fgTid, true);
			}

			if (targetTid != 0 && targetTid != ourTid)
			{
				AttachThreadInput(ourTid, targetTid, true);
			}

			BringWindowToTop(hwnd);
			SetForegroundWindow(hwnd);
		}
		finally
		{
			// Only the attachments that were made are detached, in reverse order, even if the
			// calls above threw.
			if (targetTid != 0 && targetTid != ourTid)
			{
				AttachThreadInput(ourTid, targetTid, false);
			}

			if (fgTid != 0 && fgTid != ourTid)
			{
				AttachThreadInput(ourTid, fgTid, false);
			}
		}
	}

	private static string? TryResolveDoubaoExecutablePath(string processNameWithoutExtension)
	{
		// Only the default name has a known install path. Any other name yields null, so launching
		// fails for it.
		if (!string.Equals(processNameWithoutExtension, "Doubao", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		string exe = Path.Combine(localApp, "Doubao", "Application", "Doubao.exe");
		// This is the per-user install location under LocalApplicationData; a missing file returns
		// null.
		return File.Exists(exe) ? exe : null;
	}

	/// <summary>
	/// Pairs a window handle with its pixel area taken from GetWindowRect.
	/// </summary>
	private readonly struct VisibleTopLevelWindow
	{
		public VisibleTopLevelWindow(nint hwnd, long area)
		{
			Hwnd = hwnd;
			Area = area;
		}

		public nint Hwnd { get; }

		public long Area { get; }
	}

	/// <summary>
	/// These are the standard Win32 values for ShowWindow, WM_CLOSE, keybd_event, the SetWindowPos
	/// flags and GetWindow's GW_HWNDPREV.
	/// </summary>
	private const int SW_RESTORE = 9;
	private const uint WmClose = 0x0010;
	private const uint KEYEVENTF_KEYUP = 0x0002;
	private const byte VK_MENU = 0x12; // Alt
	private const byte VK_SPACE = 0x20;
	private const uint SwpNoMove = 0x0002;
	private const uint SwpNoSize = 0x0001;
	private const uint SwpNoActivate = 0x0010;
	private const uint GwHwndPrev = 3;

	[DllImport("user32.dll")]
	private static extern bool ShowWindow(nint hWnd, int nCmdShow);

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool BringWindowToTop(nint hWnd);

	[DllImport("user32.dll")]
	private static extern nint GetForegroundWindow();

	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessIdNative(nint hWnd, out int lpdwProcessId);

	[DllImport("kernel32.dll")]
	private static extern uint GetCurrentThreadId();

	[DllImport("user32.dll")]
	private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

	[DllImport("user32.dll")]
	private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

	/// <summary>
	/// The lambdas passed as this delegate are used only during the synchronous EnumWindows call.
	/// </summary>
	private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool IsIconic(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

	[DllImport("user32.dll")]
	private static extern nint GetWindow(nint hWnd, uint uCmd);

	/// <summary>
	/// Sequential layout matches the native RECT: four ints in left, top, right, bottom order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct RECT
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}
}
