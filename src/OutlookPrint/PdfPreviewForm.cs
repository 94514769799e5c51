using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using PdfiumViewer;

namespace OutlookPrint
{
    /// <summary>
    /// Shows every page of the PDF and lets the user pick the printer and print the first N pages
    /// or all pages. Closing it any other way prints nothing. Watermark... changes the watermark
    /// settings and asks the caller, through Redraw, to make the PDF again.
    /// </summary>
    public class PdfPreviewForm : Form
    {
        private static readonly NLog.Logger log = Logging.Log;

        private readonly PdfDocument document;
        private readonly Panel pagesPanel = new Panel();
        private readonly ComboBox printerList = new ComboBox();
        private readonly NumericUpDown pagesValue = new NumericUpDown();
        private readonly Button printFirstButton = new Button();
        private readonly Button printAllButton = new Button();
        private readonly Button watermarkButton = new Button();

        /// <summary>
        /// These are read by the caller after the form closes. Each button sets one flag and
        /// closes, so all stay false when the user just closes the form.
        /// </summary>
        public bool PrintFirstPage { get; private set; }
        public int PagesToPrint { get; private set; }
        public bool PrintAllPages { get; private set; }
        public bool Redraw { get; private set; }
        public string CurrentPrinter => printerList.Text;

        public PdfPreviewForm(string pdfPath, string title)
        {
            document = PdfDocument.Load(pdfPath);
            var sizes = document.PageSizes;
            int pageCount = sizes.Count;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
            printerList.Name = "printerList";
            printerList.DropDownStyle = ComboBoxStyle.DropDownList;
            printerList.Width = 200;
            foreach (string printer in PrinterSettings.InstalledPrinters)
                printerList.Items.Add(printer);
            // The saved printer wins, else the default one. A name not in the list selects
            // nothing, which leaves CurrentPrinter empty.
            string current = Reg.GetCurrentPrinter();
            printerList.SelectedItem = string.IsNullOrEmpty(current) ? new PrinterSettings().PrinterName : current;
            // Attached after the first selection, so opening the form writes nothing back.
            printerList.SelectedIndexChanged += (s, e) => Reg.SetCurrentPrinter(CurrentPrinter);
            pagesValue.Name = "pagesValue";
            pagesValue.Minimum = 1;
            // Keeps the range at 1 to 1 for a PDF with no pages.
            pagesValue.Maximum = Math.Max(1, pageCount);
            pagesValue.Value = 1;
            pagesValue.Width = 50;
            printFirstButton.Name = "printFirstButton";
            printFirstButton.Text = "Print First Pages";
            printFirstButton.AutoSize = true;
            printFirstButton.Click += (s, e) =>
            {
                PrintFirstPage = true;
                PagesToPrint = (int)pagesValue.Value;
                Close();
            };
            printAllButton.Name = "printAllButton";
            printAllButton.Text = "Print All " + pageCount + " Pages";
            printAllButton.AutoSize = true;
            printAllButton.Click += (s, e) =>
            {
                PrintAllPages = true;
                Close();
            };
            watermarkButton.Name = "watermarkButton";
            watermarkButton.Text = "Watermark...";
            watermarkButton.AutoSize = true;
            watermarkButton.Click += watermarkButton_Click;
            bar.Controls.AddRange(new Control[] { new Label { Text = "Printer:", AutoSize = true, Margin = new Padding(3, 8, 3, 0) }, printerList,
                pagesValue, printFirstButton, printAllButton, watermarkButton });

            pagesPanel.Name = "pagesPanel";
            pagesPanel.Dock = DockStyle.Fill;
            pagesPanel.AutoScroll = true;
            pagesPanel.BackColor = Color.Gray;
            int top = 8;
            for (int i = 0; i < pageCount; i++)
            {
                // For example, an A4 page of 595.3 x 841.9 points becomes 793 x 1122 pixels. Pages
                // stack 8 pixels apart.
                var size = sizes[i];
                // 96 dpi on screen, the PDF's sizes are points
                int width = (int)(size.Width * 96 / 72), height = (int)(size.Height * 96 / 72);
                // Every page is rendered once, up front, and the bitmaps are freed in Dispose.
                var page = new PictureBox { Image = document.Render(i, width, height, 96, 96, false), Size = new Size(width, height), Location = new Point(8, top) };
                pagesPanel.Controls.Add(page);
                top += height + 8;
            }

            // The fill panel goes in before the bar, so the bar docks first and the pages sit
            // below it.
            Controls.Add(pagesPanel);
            Controls.Add(bar);
            ClientSize = new Size(860, 900);
            StartPosition = FormStartPosition.CenterScreen;
            Text = title;
        }

        private void watermarkButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new WatermarkDialog { Scope = WatermarkDialog.WatermarkScope.Main })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
            }
            log.Info("Watermark changed, redrawing the preview");
            // This form still shows the old PDF; the caller has to make the PDF again.
            Redraw = true;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // PictureBox does not dispose its Image, so the bitmaps are freed here, before the
                // document.
                foreach (Control page in pagesPanel.Controls)
                    (page as PictureBox)?.Image?.Dispose();
                document.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
