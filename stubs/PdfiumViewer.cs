// Stand-in for PdfiumViewer: a PDF document over the native pdfium (bblanchon.PDFium.Linux; Mono
// finds it through the dllmap in Stubs.dll.config) that renders pages and prints a page range.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private static readonly object Lock = new object();
        private static bool _initialized;
        private IntPtr _doc;

        private PdfDocument(IntPtr doc) { _doc = doc; }

        /// <summary>
        /// A file that pdfium cannot open raises an IOException here, with pdfium's error code in
        /// the message, where PdfiumViewer throws its own PdfException.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            lock (Lock)
            {
                if (!_initialized)
                {
                    Native.FPDF_InitLibrary();
                    _initialized = true;
                }
                IntPtr doc = Native.FPDF_LoadDocument(path, null);
                if (doc == IntPtr.Zero)
                    throw new IOException("pdfium cannot load " + path + " (error " + Native.FPDF_GetLastError() + ")");
                return new PdfDocument(doc);
            }
        }

        public int PageCount
        {
            get { lock (Lock) return Native.FPDF_GetPageCount(_doc); }
        }

        /// <summary>Page sizes in points.</summary>
        public IList<SizeF> PageSizes
        {
            get
            {
                var sizes = new List<SizeF>();
                lock (Lock)
                    for (int i = 0, count = Native.FPDF_GetPageCount(_doc); i < count; i++)
                    {
                        Native.FPDF_GetPageSizeByIndex(_doc, i, out double width, out double height);
                        sizes.Add(new SizeF((float)width, (float)height));
                    }
                return sizes;
            }
        }

        /// <summary>Renders a page (0-based) on white into a bitmap of width x height pixels.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpiX, dpiY);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                lock (Lock)
                {
                    IntPtr pdfPage = Native.FPDF_LoadPage(_doc, page);
                    IntPtr pdfBitmap = Native.FPDFBitmap_CreateEx(width, height, 4 /* BGRA */, data.Scan0, data.Stride);
                    Native.FPDF_RenderPageBitmap(pdfBitmap, pdfPage, 0, 0, width, height, 0, forPrinting ? 0x801 : 0x01);
                    Native.FPDFBitmap_Destroy(pdfBitmap);
                    Native.FPDF_ClosePage(pdfPage);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>
        /// A PrintDocument that prints one PDF page per sheet, fitted to the page; with
        /// PrintRange.SomePages only FromPage to ToPage.
        /// </summary>
        public PrintDocument CreatePrintDocument()
        {
            var document = new PrintDocument();
            int next = 0, last = 0;
            IList<SizeF> sizes = null;
            document.BeginPrint += (s, e) =>
            {
                sizes = PageSizes;
                var settings = document.PrinterSettings;
                bool some = settings.PrintRange == PrintRange.SomePages;
                next = some ? settings.FromPage - 1 : 0;
                last = some ? Math.Min(settings.ToPage, sizes.Count) - 1 : sizes.Count - 1;
            };
            document.PrintPage += (s, e) =>
            {
                var size = sizes[next];
                var bounds = e.PageBounds;
                float scale = Math.Min(bounds.Width / size.Width, bounds.Height / size.Height);
                // Page bounds are in hundredths of an inch; render at 150 dpi.
                int width = (int)(size.Width * scale * 1.5f), height = (int)(size.Height * scale * 1.5f);
                using (var image = Render(next, width, height, 150, 150, true))
                    e.Graphics.DrawImage(image, bounds.X, bounds.Y, size.Width * scale, size.Height * scale);
                next++;
                e.HasMorePages = next <= last;
            };
            return document;
        }

        public void Dispose()
        {
            lock (Lock)
            {
                if (_doc != IntPtr.Zero)
                    Native.FPDF_CloseDocument(_doc);
                _doc = IntPtr.Zero;
            }
        }

        private static class Native
        {
            private const string Pdfium = "pdfium";

            [DllImport(Pdfium)] public static extern void FPDF_InitLibrary();
            [DllImport(Pdfium)] public static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string password);
            [DllImport(Pdfium)] public static extern uint FPDF_GetLastError();
            [DllImport(Pdfium)] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport(Pdfium)] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport(Pdfium)] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
            [DllImport(Pdfium)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [DllImport(Pdfium)] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport(Pdfium)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
            [DllImport(Pdfium)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [DllImport(Pdfium)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        }
    }
}
