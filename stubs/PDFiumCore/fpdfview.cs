// Stand-in for the PDFiumCore binding package, which is not served here: P/Invoke bindings for just
// the fpdfview functions and handle types that CalmeFen calls (Courseware/PdfPageRasterizer), handing
// on to the native pdfium library of the bblanchon.PDFium packages (pdfium.dll / libpdfium.so).
// As in the bindings it stands in for, a function that gets a null native handle returns null.
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfDocumentT
{
    internal FpdfDocumentT(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; }

    internal static FpdfDocumentT? Of(IntPtr h) => h == IntPtr.Zero ? null : new FpdfDocumentT(h);
}

public sealed class FpdfPageT
{
    internal FpdfPageT(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; }

    internal static FpdfPageT? Of(IntPtr h) => h == IntPtr.Zero ? null : new FpdfPageT(h);
}

public sealed class FpdfBitmapT
{
    internal FpdfBitmapT(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; }

    internal static FpdfBitmapT? Of(IntPtr h) => h == IntPtr.Zero ? null : new FpdfBitmapT(h);
}

#pragma warning disable CS8981, IDE1006 // names as in the bindings
public static class fpdfview
{
    private const string Lib = "pdfium";

    public static void FPDF_InitLibrary() => Native.FPDF_InitLibrary();

    public static FpdfDocumentT? FPDF_LoadMemDocument64(IntPtr dataBuf, ulong size, string? password) =>
        FpdfDocumentT.Of(Native.FPDF_LoadMemDocument64(dataBuf, (nuint)size, password));

    public static void FPDF_CloseDocument(FpdfDocumentT document) => Native.FPDF_CloseDocument(document.Handle);

    public static int FPDF_GetPageCount(FpdfDocumentT document) => Native.FPDF_GetPageCount(document.Handle);

    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int pageIndex) =>
        FpdfPageT.Of(Native.FPDF_LoadPage(document.Handle, pageIndex));

    public static void FPDF_ClosePage(FpdfPageT page) => Native.FPDF_ClosePage(page.Handle);

    public static float FPDF_GetPageWidthF(FpdfPageT page) => Native.FPDF_GetPageWidthF(page.Handle);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => Native.FPDF_GetPageHeightF(page.Handle);

    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride) =>
        FpdfBitmapT.Of(Native.FPDFBitmap_CreateEx(width, height, format, firstScan, stride));

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => Native.FPDFBitmap_Destroy(bitmap.Handle);

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        Native.FPDFBitmap_FillRect(bitmap.Handle, left, top, width, height, new CULong(color));

    public static void FPDF_RenderPageBitmap(
        FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Native.FPDF_RenderPageBitmap(bitmap.Handle, page.Handle, startX, startY, sizeX, sizeY, rotate, flags);

    private static class Native
    {
        [DllImport(Lib)] internal static extern void FPDF_InitLibrary();

        [DllImport(Lib, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr dataBuf, nuint size, string? password);

        [DllImport(Lib)] internal static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport(Lib)] internal static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Lib)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

        [DllImport(Lib)] internal static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(Lib)] internal static extern float FPDF_GetPageWidthF(IntPtr page);

        [DllImport(Lib)] internal static extern float FPDF_GetPageHeightF(IntPtr page);

        [DllImport(Lib)]
        internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

        [DllImport(Lib)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(Lib)]
        internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);

        [DllImport(Lib)]
        internal static extern void FPDF_RenderPageBitmap(
            IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    }
}
