/*
 * Turns a PDF file into one PNG per page, each page scaled to fit and centred on a fixed canvas
 * filled with the board colour. RasterizeAsync reads the whole file into memory once and tries
 * PDFium first on a thread-pool thread, under a lock. If that path returns null, the same bytes go
 * to the Windows.Data.Pdf renderer. PDFium returns null when it is marked broken, when the
 * document will not load, when the canvas is too large, or when the bitmap cannot be created.
 * PDFium exceptions other than the three library-loading types propagate to the caller without a
 * fallback. The PDFium path encodes its BGRA buffer with a built-in PNG writer, while the Windows
 * path decodes through WPF and relies on CoursewareCanvasFit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDFiumCore;
using Windows.Storage.Streams;

namespace CalmeFen.Courseware
{
    /// <summary>
    /// PDF 课件（Word/PPT 经 PDF 中转）光栅化。
    ///
    /// 主路径是 PDFium（PDFiumCore）。pdfium 不可用（缺 DLL / 架构不符 / 入口缺失）时
    /// 标记失效，之后以及文档打不开时降级到 WinRT Windows.Data.Pdf 渲染器。
    /// 每页按比例居中铺到目标画布（底色为板面色），编码成 PNG；第二个返回值是文档真实总页数，
    /// 逐页进度通过 onPage 随渲染推送。
    /// </summary>
    internal static class PdfPageRasterizer
    {
        /// <summary>
        /// Set after the first FPDF_InitLibrary so initialisation runs once per process; only read
        /// or written inside PdfiumGate.
        /// </summary>
        static bool _pdfiumReady;
        /// <summary>
        /// Once set, every later call skips PDFium and goes straight to the Windows renderer;
        /// nothing resets it.
        /// </summary>
        static bool _pdfiumBroken;

        // PDFium 全局状态不是线程安全的，同一时刻只允许一个渲染流水线占用。
        static readonly object PdfiumGate = new();

        /// <param name="canvasDipW">
        /// 目标画布宽（显示 DIP）；<paramref name="pixelsPerDip"/> 是每 DIP 的渲染像素密度。
        /// </param>
        public static async Task<(IReadOnlyList<byte[]> pages, int totalPages)> RasterizeAsync(
            string pdfPath, int maxPages, double canvasDipW, double canvasDipH,
            double pixelsPerDip, Color boardColor,
            Action<int, int, byte[]>? onPage = null,
            Func<bool>? isCancelled = null)
        {
            // A zero or negative limit returns an empty list with total 0 without opening the
            // file, so here the total does not reflect the document.
            if (maxPages <= 0)
                return (Array.Empty<byte[]>(), 0);

            // Both renderers work from these bytes, so the file is read only once even when the
            // first renderer gives up.
            byte[] bytes = await ReadFileSharedAsync(pdfPath);

            (IReadOnlyList<byte[]> pages, int total)? pdfium =
                await Task.Run(() => TryRasterizeWithPdfium(bytes, maxPages, canvasDipW, canvasDipH,
                    pixelsPerDip, boardColor, onPage, isCancelled));
            // Only null triggers the fallback; a result cut short by cancellation is still
            // returned as final.
            if (pdfium.HasValue)
                return pdfium.Value;

            return await RasterizeWithWindowsAsync(bytes, maxPages, canvasDipW, canvasDipH,
                pixelsPerDip, boardColor, onPage, isCancelled);
        }

        static (IReadOnlyList<byte[]> pages, int total)? TryRasterizeWithPdfium(
            byte[] bytes, int maxPages, double canvasDipW, double canvasDipH,
            double pixelsPerDip, Color boardColor,
            Action<int, int, byte[]>? onPage, Func<bool>? isCancelled)
        {
            // Callers from several threads queue here, so PDFium's global state is never touched
            // by two renderings at once.
            lock (PdfiumGate)
            {
                try
                {
                    return RasterizeWithPdfium(bytes, maxPages, canvasDipW, canvasDipH,
                        pixelsPerDip, boardColor, onPage, isCancelled);
                }
                catch (Exception ex) when (IsPdfiumUnavailable(ex))
                {
                    // This is reached only for library-loading failures; any other exception
                    // leaves the lock and surfaces through Task.Run to the caller.
                    _pdfiumBroken = true;
                    return null;
                }
            }
        }

        static bool IsPdfiumUnavailable(Exception ex)
        {
            // Walks the InnerException chain, so a wrapping exception whose inner exception at any
            // depth is one of these types also counts as unavailable.
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is DllNotFoundException
                    or BadImageFormatException
                    or EntryPointNotFoundException)
                    return true;
            }
            return false;
        }

        static (IReadOnlyList<byte[]> pages, int total)? RasterizeWithPdfium(
            byte[] bytes, int maxPages, double canvasDipW, double canvasDipH,
            double pixelsPerDip, Color boardColor,
            Action<int, int, byte[]>? onPage, Func<bool>? isCancelled)
        {
            if (_pdfiumBroken)
                return null;
            if (!_pdfiumReady)
            {
                // Runs inside the gate, so two first calls cannot both initialise.
                PDFiumCore.fpdfview.FPDF_InitLibrary();
                _pdfiumReady = true;
            }

            // NaN fails both the < and > comparisons, so the pattern alone would let it through;
            // hence the separate IsNaN check.
            if (pixelsPerDip is < 0.5 or > 4 || double.IsNaN(pixelsPerDip))
                pixelsPerDip = 1.0;
            if (canvasDipW < 1) canvasDipW = 1;
            if (canvasDipH < 1) canvasDipH = 1;
            // Example: a 960×540 DIP canvas at 1.5 gives a 1440×810 bitmap, a stride of 5760 and a
            // byteCount of 4,665,600.
            int bitmapW = Math.Max(1, (int)Math.Ceiling(canvasDipW * pixelsPerDip));
            int bitmapH = Math.Max(1, (int)Math.Ceiling(canvasDipH * pixelsPerDip));
            int stride = bitmapW * 4;
            long byteCount = (long)stride * bitmapH;
            // One page buffer must fit in a single byte array; a canvas too large for that returns
            // null and falls back to the Windows renderer.
            if (byteCount <= 0 || byteCount > int.MaxValue)
                return null;

            // Declared outside the try so the finally block can release whatever was acquired
            // before a failure.
            GCHandle srcHandle = default;
            FpdfDocumentT? doc = null;
            FpdfBitmapT? bitmap = null;
            GCHandle dstHandle = default;

            try
            {
                // PDFium reads the document from this address while it is open, so the pin is
                // freed only after FPDF_CloseDocument in the finally block.
                srcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                doc = PDFiumCore.fpdfview.FPDF_LoadMemDocument64(
                    srcHandle.AddrOfPinnedObject(), (ulong)bytes.Length, null);
                if (doc == null)
                    return null;

                int total = PDFiumCore.fpdfview.FPDF_GetPageCount(doc);
                // A negative count becomes 0 pages to render, but the raw total is what gets
                // returned.
                int take = Math.Min(maxPages, Math.Max(0, total));
                var pages = new List<byte[]>(take);
                if (take == 0)
                    return (pages, total);

                // One backing array serves every page: each page is encoded into its own PNG
                // before the next page overwrites the buffer.
                byte[] backing = new byte[byteCount];
                dstHandle = GCHandle.Alloc(backing, GCHandleType.Pinned);
                const int bitmapFormatBgra = 4; // FPDFBitmap_BGRA
                // The bitmap wraps the pinned backing array, so PDFium draws straight into the
                // managed bytes that EncodeBgraPng reads.
                bitmap = PDFiumCore.fpdfview.FPDFBitmapCreateEx(
                    bitmapW, bitmapH, bitmapFormatBgra,
                    dstHandle.AddrOfPinnedObject(), stride);
                if (bitmap == null)
                    return null;

                // Packs the colour as 0xAARRGGBB, the layout FPDFBitmapFillRect takes.
                uint boardArgb =
                    ((uint)boardColor.A << 24) | ((uint)boardColor.R << 16)
                    | ((uint)boardColor.G << 8) | boardColor.B;
                const int flags = 1; // FPDF_ANNOT：连同注释一起绘制

                for (int i = 0; i < take; i++)
                {
                    // Cancellation returns the pages rendered so far with the true total; it does
                    // not trigger the fallback.
                    if (isCancelled?.Invoke() == true)
                        return (pages, total);

                    FpdfPageT? page = PDFiumCore.fpdfview.FPDF_LoadPage(doc, i);
                    // This exception is not a library-loading type, so it ends the whole call
                    // instead of falling back.
                    if (page == null)
                        throw new InvalidOperationException($"PDFium 第{i + 1}页打不开");

                    try
                    {
                        // Page sizes come in points; × 96/72 converts them to DIPs, so a 612×792
                        // pt page becomes 816×1056 DIP.
                        double pageW = PDFiumCore.fpdfview.FPDF_GetPageWidthF(page) * 96.0 / 72.0;
                        double pageH = PDFiumCore.fpdfview.FPDF_GetPageHeightF(page) * 96.0 / 72.0;
                        if (pageW < 1) pageW = 1;
                        if (pageH < 1) pageH = 1;

                        // Example: 816×1056 DIP on a 960×540 canvas at 1.5 gives scale ≈0.5114,
                        // drawW = ceil(625.9) = 626 and drawH ≈ 810, with offsetX = (1440−626)/2 =
                        // 407 and offsetY = 0.
                        double scale = Math.Min(canvasDipW / pageW, canvasDipH / pageH);
                        int drawW = Math.Max(1, (int)Math.Ceiling(pageW * scale * pixelsPerDip));
                        int drawH = Math.Max(1, (int)Math.Ceiling(pageH * scale * pixelsPerDip));
                        // Ceiling of a floating product can land one pixel past the bitmap edge
                        // (e.g. 810.0000001 → 811); clamping keeps the draw area inside.
                        if (drawW > bitmapW) drawW = bitmapW;
                        if (drawH > bitmapH) drawH = bitmapH;

                        int offsetX = (bitmapW - drawW) / 2;
                        int offsetY = (bitmapH - drawH) / 2;
                        // The whole buffer is repainted first because it still holds the previous
                        // page; the white rectangle then gives pages with transparent backgrounds
                        // a white sheet.
                        PDFiumCore.fpdfview.FPDFBitmapFillRect(
                            bitmap, 0, 0, bitmapW, bitmapH, boardArgb);
                        PDFiumCore.fpdfview.FPDFBitmapFillRect(
                            bitmap, offsetX, offsetY, drawW, drawH, 0xFFFFFFFFu);
                        // Rotation 0; the page is drawn into the centred rectangle only, leaving
                        // the board-coloured margins.
                        PDFiumCore.fpdfview.FPDF_RenderPageBitmap(
                            bitmap, page, offsetX, offsetY, drawW, drawH, 0, flags);

                        byte[] pageBytes = EncodeBgraPng(backing, bitmapW, bitmapH, stride);
                        pages.Add(pageBytes);
                        // Progress uses a 1-based index and the number of pages being rendered,
                        // not the document total.
                        onPage?.Invoke(i + 1, take, pageBytes);
                    }
                    finally
                    {
                        // Each page is closed before the next loads, including when rendering or
                        // encoding throws.
                        PDFiumCore.fpdfview.FPDF_ClosePage(page);
                    }
                }

                return (pages, total);
            }
            finally
            {
                // Native objects are released before the pins are freed, because the bitmap and
                // document still point into the pinned arrays.
                if (bitmap != null)
                    PDFiumCore.fpdfview.FPDFBitmapDestroy(bitmap);
                if (doc != null)
                    PDFiumCore.fpdfview.FPDF_CloseDocument(doc);
                if (dstHandle.IsAllocated)
                    dstHandle.Free();
                if (srcHandle.IsAllocated)
                    srcHandle.Free();
            }
        }

        static async Task<byte[]> ReadFileSharedAsync(string path)
        {
            // FileShare.ReadWrite lets the PDF be read while another process still has it open for
            // writing.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 65536, FileOptions.Asynchronous);
            if (stream.Length > int.MaxValue) throw new IOException("PDF 太大");
            var bytes = new byte[stream.Length];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int n = await stream.ReadAsync(bytes.AsMemory(offset, bytes.Length - offset));
                // A file that shrinks during the read ends the loop early; the copy below then
                // returns only the bytes actually read.
                if (n == 0) break;
                offset += n;
            }
            if (offset == bytes.Length) return bytes;
            var trimmed = new byte[offset];
            System.Buffer.BlockCopy(bytes, 0, trimmed, 0, offset);
            return trimmed;
        }

        static async Task<(IReadOnlyList<byte[]> pages, int totalPages)> RasterizeWithWindowsAsync(
            byte[] bytes, int maxPages, double canvasDipW, double canvasDipH,
            double pixelsPerDip, Color boardColor,
            Action<int, int, byte[]>? onPage,
            Func<bool>? isCancelled)
        {
            using var inputMs = new MemoryStream(bytes);
            using var ras = inputMs.AsRandomAccessStream();
            // No lock is taken here; failures from this renderer propagate to RasterizeAsync's
            // caller.
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(ras);
            int total = (int)doc.PageCount;
            if (pixelsPerDip is < 0.5 or > 4 || double.IsNaN(pixelsPerDip))
                pixelsPerDip = 1.0;
            int renderW = Math.Max(1, (int)Math.Ceiling(canvasDipW * pixelsPerDip));
            int renderH = Math.Max(1, (int)Math.Ceiling(canvasDipH * pixelsPerDip));
            int take = Math.Min(maxPages, total);
            var pages = new List<byte[]>(take);
            // PdfPage 逐页打开再释放，全文档仅常驻 doc 级资源。
            for (uint i = 0; i < (uint)take; i++)
            {
                // Cancellation stops the loop and returns the pages finished so far with the full
                // total.
                if (isCancelled?.Invoke() == true) break;
                // Disposed at the end of each iteration, so only one PdfPage is alive at a time.
                using var page = doc.GetPage(i);
                var bmp = await RenderPageAsync(page, canvasDipW, canvasDipH, pixelsPerDip);
                // 渲染尺寸已与目标画布一致（允许 1px 舍入差）时直接编码，否则先居中铺到画布上。
                var canvas = Math.Abs(bmp.PixelWidth - renderW) <= 1 && Math.Abs(bmp.PixelHeight - renderH) <= 1
                    ? bmp
                    : CoursewareCanvasFit.FitOntoCanvas(bmp, canvasDipW, canvasDipH, pixelsPerDip, boardColor);
                // Both branches yield a BitmapSource at canvas size, give or take one pixel, which
                // is then PNG-encoded.
                byte[] bytes2 = CoursewareCanvasFit.EncodePng(canvas);
                pages.Add(bytes2);
                onPage?.Invoke((int)i + 1, take, bytes2);
            }
            return (pages, total);
        }

        static async Task<BitmapSource> RenderPageAsync(
            Windows.Data.Pdf.PdfPage page, double canvasDipW, double canvasDipH, double pixelsPerDip)
        {
            // Repeats the clamp so this method gives the same pixel size as its caller for any
            // input.
            if (pixelsPerDip is < 0.5 or > 4 || double.IsNaN(pixelsPerDip))
                pixelsPerDip = 1.0;
            double w = page.Size.Width;
            double h = page.Size.Height;
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            // Same fit rule as the PDFium path: the smaller of the two ratios keeps the aspect
            // ratio inside the canvas.
            double scale = Math.Min(canvasDipW / w, canvasDipH / h);
            uint pixW = (uint)Math.Max(1, Math.Ceiling(w * scale * pixelsPerDip));
            uint pixH = (uint)Math.Max(1, Math.Ceiling(h * scale * pixelsPerDip));

            using var renderMs = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(renderMs, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = pixW,
                DestinationHeight = pixH
            });
            // Rendering leaves the stream position at the end; without rewinding, the copy would
            // read nothing.
            renderMs.Seek(0);
            using var read = renderMs.AsStreamForRead();
            using var outMs = new MemoryStream();
            await read.CopyToAsync(outMs);
            outMs.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes during EndInit, so the bitmap does not depend on outMs after the
            // using scope disposes it; Freeze makes it usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = outMs;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        // ── PDFium 页光栅的 PNG 编码（零依赖）──

        /// <summary>PDFium 输出 BGRA8、逐行紧凑、顶朝上。</summary>
        static byte[] EncodeBgraPng(byte[] bgra, int width, int height, int stride)
        {
            using var output = new MemoryStream();

            // 1. BGRA(PDFium 小端次序) → RGBA（PNG RGBA 次序），逐行写入并累计 Adler-32。
            uint adlerA = 1, adlerB = 0;
            // A single row buffer is reused; the output rows are tightly packed (width × 4) even
            // if the source stride were larger.
            var row = new byte[width * 4];
            byte[] zlibPayload;
            using (var raw = new MemoryStream())
            {
                for (int y = 0; y < height; y++)
                {
                    // Source rows are addressed by stride, and s then advances 4 bytes per pixel
                    // within the row.
                    int s = y * stride;
                    for (int x = 0, dx = 0; x < width; x++, dx += 4)
                    {
                        row[dx] = bgra[s + 2];     // R
                        row[dx + 1] = bgra[s + 1]; // G
                        row[dx + 2] = bgra[s];     // B
                        row[dx + 3] = bgra[s + 3]; // A
                        s += 4;
                    }
                    // filter byte 固定 0（none）
                    raw.WriteByte(0); AdlerAdd(ref adlerA, ref adlerB, 0);
                    raw.Write(row, 0, row.Length);
                    for (int k = 0; k < row.Length; k++) AdlerAdd(ref adlerA, ref adlerB, row[k]);
                }

                // 2. zlib(deflate) 流：CMF/FLG 两字节 + 原始 deflate + adler32 校验
                using var compressed = new MemoryStream();
                // The zlib header 0x78 0x01 selects deflate with a 32K window; 0x7801 = 30721 = 31
                // × 991, which satisfies the header check.
                compressed.WriteByte(0x78);
                compressed.WriteByte(0x01);
                using (var deflate = new System.IO.Compression.DeflateStream(
                    compressed, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                {
                    // GetBuffer avoids a copy; its array can be longer than the data, so only
                    // raw.Length bytes are written.
                    var srcArr = raw.GetBuffer();
                    deflate.Write(srcArr, 0, (int)raw.Length);
                }
                // The DeflateStream has been disposed by now, which flushes its final block; the
                // checksum follows in big-endian order, as zlib requires.
                uint ad = (adlerB << 16) | adlerA;
                compressed.WriteByte((byte)(ad >> 24));
                compressed.WriteByte((byte)(ad >> 16));
                compressed.WriteByte((byte)(ad >> 8));
                compressed.WriteByte((byte)ad);
                zlibPayload = compressed.ToArray();
            }

            // 3. PNG 容器：签名 + IHDR + IDAT + IEND
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            // The fixed 8-byte PNG signature, followed by the three chunks in the order the format
            // requires.
            output.Write(signature);
            WritePngChunk(output, "IHDR", PngIhdr(width, height));
            WritePngChunk(output, "IDAT", zlibPayload);
            WritePngChunk(output, "IEND", Array.Empty<byte>());

            return output.ToArray();
        }

        // zlib 末尾的 Adler-32 校验，逐字节累加，a/b 每步取模避免溢出
        static void AdlerAdd(ref uint a, ref uint b, byte value)
        {
            // Both sums start below 65521 and each step adds at most 65520, so one subtraction
            // keeps them in range without a division.
            a += value;
            if (a >= 65521u) a -= 65521u;
            b += a;
            if (b >= 65521u) b -= 65521u;
        }

        /// <summary>IHDR 块数据：宽高(4+4) + 深度8 + 颜色类型6(RGBA) + 压缩0 + 滤波0 + 隔行0</summary>
        static byte[] PngIhdr(int width, int height) => new byte[]
        {
            (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width,
            (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height,
            8, 6, 0, 0, 0,
        };

        // 块：4 字节大小 + 4 字节类型 + 数据 + 4 字节 CRC32（CRC 覆盖类型字节 + 数据字节）
        static void WritePngChunk(Stream png, string type, byte[] data)
        {
            // Chunk length counts only the data bytes, written big-endian.
            Span<byte> length = stackalloc byte[4];
            length[0] = (byte)(data.Length >> 24);
            length[1] = (byte)(data.Length >> 16);
            length[2] = (byte)(data.Length >> 8);
            length[3] = (byte)data.Length;
            png.Write(length);

            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes);
            if (data.Length > 0) png.Write(data);

            // The CRC is computed over the type and data, not over the length field.
            uint crc = PngCrc(typeBytes, data);
            Span<byte> crcBytes = stackalloc byte[4];
            crcBytes[0] = (byte)(crc >> 24);
            crcBytes[1] = (byte)(crc >> 16);
            crcBytes[2] = (byte)(crc >> 8);
            crcBytes[3] = (byte)crc;
            png.Write(crcBytes);
        }

        static uint PngCrc(byte[] type, byte[] data)
        {
            // Standard CRC-32 framing: start with all ones and invert at the end.
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < type.Length; i++) crc = PngCrcTable[(crc ^ type[i]) & 0xFF] ^ (crc >> 8);
            for (int i = 0; i < data.Length; i++) crc = PngCrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        // IEEE 802.3 CRC-32 反射多项式（0xEDB88320）查表
        static readonly uint[] PngCrcTable = BuildPngCrcTable();

        static uint[] BuildPngCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each entry is that byte value run through eight reflected shift-and-xor steps,
                // so PngCrc can process one byte per lookup.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
