/*
 * Shows or hides the classroom window in the Alt+Tab list by switching its extended window style
 * between the app-window and the tool-window bits. A hide requested before the native handle
 * exists is deferred to SourceInitialized. The Get and Set helpers call the 32-bit or
 * pointer-sized user32 functions according to the process bitness.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>Alt+TAB 等系统任务视图可见性。</summary>
        private void SetClassroomAltTabVisible(bool show)
        {
            if (!show)
            {
                var helper = new WindowInteropHelper(this);
                if (helper.Handle == IntPtr.Zero)
                {
                    // Removing before adding keeps a single subscription when hide is asked for
                    // more than once before the handle exists.
                    SourceInitialized -= OnClassroomSourceInitializedHideFromAltTab;
                    SourceInitialized += OnClassroomSourceInitializedHideFromAltTab;
                    return;
                }
            }
            else
            {
                // A show cancels any hide still waiting for the handle, so the hide cannot run
                // later and override the show.
                SourceInitialized -= OnClassroomSourceInitializedHideFromAltTab;
            }
            ApplyClassroomAltTabStyle(show);
        }

        /// <summary>
        /// Runs once: it unsubscribes itself, then applies the hidden style now that the handle
        /// exists.
        /// </summary>
        private void OnClassroomSourceInitializedHideFromAltTab(object? sender, EventArgs e)
        {
            SourceInitialized -= OnClassroomSourceInitializedHideFromAltTab;
            ApplyClassroomAltTabStyle(false);
        }

        private void ApplyClassroomAltTabStyle(bool show)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                var hwnd = helper.Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                var exStyle = ClassroomNativeGetWindowLong(hwnd, ClassroomGwlExStyle);
                // Showing sets the app-window bit and clears 0x80, the tool-window bit; hiding
                // sets the tool-window bit and clears 0x40000, the app-window bit, so the two bits
                // are never set together.
                exStyle = show
                    ? (exStyle | ClassroomWsExAppWindow) & ~0x80
                    : (exStyle | ClassroomWsExToolWindow) & ~0x40000;
                ClassroomNativeSetWindowLong(hwnd, ClassroomGwlExStyle, exStyle);
                // The style write is followed by SetWindowPos on the same handle; an exception
                // from either call is caught and only written to debug output.
                ClassroomSetWindowPos(
                    hwnd,
                    IntPtr.Zero,
                    0,
                    0,
                    0,
                    0,
                    0x37u);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Classroom] Alt+TAB style: {ex.Message}");
            }
        }

        /// <summary>
        /// In a 64-bit process the pointer-sized function is called and its result truncated to its
        /// low 32 bits, which is enough for the extended-style bits used here.
        /// </summary>
        private static int ClassroomNativeGetWindowLong(IntPtr hwnd, int index)
        {
            if (IntPtr.Size == 8)
            {
                return (int)ClassroomGetWindowLongPtr64(hwnd, index).ToInt64();
            }

            return ClassroomGetWindowLong32(hwnd, index);
        }

        private static void ClassroomNativeSetWindowLong(IntPtr hwnd, int index, int value)
        {
            if (IntPtr.Size == 8)
            {
                // The int style is widened to a pointer-sized value for the 64-bit setter.
                ClassroomSetWindowLongPtr64(hwnd, index, new IntPtr(value));
                return;
            }

            ClassroomSetWindowLong32(hwnd, index, value);
        }

        private const int ClassroomGwlExStyle = -20;
        private const int ClassroomWsExToolWindow = 0x80;
        private const int ClassroomWsExAppWindow = 0x40000;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int ClassroomGetWindowLong32(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr ClassroomGetWindowLongPtr64(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int ClassroomSetWindowLong32(IntPtr hwnd, int index, int value);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr ClassroomSetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool ClassroomSetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    }
}
