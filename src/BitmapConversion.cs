/*
 * Converts a System.Drawing bitmap into a frozen WPF BitmapSource. It goes through a GDI bitmap
 * handle, which it deletes afterwards.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalmeFen
{
    internal static class BitmapConversion
    {
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// 安全地将 System.Drawing.Bitmap 转为冻结状态的 WPF BitmapSource。
        /// 使用 try/finally 保证 hBitmap 句柄一定被 GDI 释放，避免句柄泄漏。
        /// </summary>
        public static BitmapSource ToFrozenBitmapSource(Bitmap bmp)
        {
            // GetHbitmap creates a GDI object that the caller must delete.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                                hBitmap,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                // Runs even when CreateBitmapSourceFromHBitmap or Freeze throws, so the handle is
                // released on every path.
                DeleteObject(hBitmap);
            }
        }
    }
}
