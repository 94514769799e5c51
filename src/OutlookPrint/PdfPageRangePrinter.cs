using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using PdfiumViewer;

namespace OutlookPrint
{
    /// <summary>
    /// Prints a page range of a PDF file on a named printer.
    /// </summary>
    public static class PdfPageRangePrinter
    {
        private static readonly NLog.Logger log = Logging.Log;

        /// <summary>
        /// Prints pages fromPage to toPage (1-based, cut to the page count) on printerName. With
        /// showDialog a print dialog parented to owner comes first, and Cancel prints nothing.
        /// </summary>
        public static void PrintPdf(string pdfPath, string printerName, int fromPage, int toPage, bool showDialog, IWin32Window owner)
        {
            using (var document = PdfDocument.Load(pdfPath))
            using (var printDocument = document.CreatePrintDocument())
            {
                printDocument.PrintController = new StandardPrintController();
                printDocument.PrinterSettings.PrinterName = printerName;
                printDocument.PrinterSettings.PrintRange = PrintRange.SomePages;
                printDocument.PrinterSettings.FromPage = fromPage;
                printDocument.PrinterSettings.ToPage = Math.Min(toPage, document.PageCount);
                log.Info($"Printing pages {fromPage}-{printDocument.PrinterSettings.ToPage} of {pdfPath} on {printerName}");
                if (showDialog)
                {
                    using (var dialog = new PrintDialog { Document = printDocument, AllowSomePages = true, UseEXDialog = true })
                    {
                        if (dialog.ShowDialog(owner) != DialogResult.OK)
                            return;
                    }
                }
                printDocument.Print();
            }
        }
    }
}
