/*
 * Checks the PDF the workflow makes from a mail by reading it back as text and word boxes through
 * Host and pdftotext. Header lines follow the Show* registry flags, the footer follows
 * PageNumberFormat, and the watermark follows the Watermark* settings. Each check writes settings
 * with Reg, exports a PDF, reads it, then deletes the file. The helpers keep that read-then-delete
 * order so exported files do not pile up in the temp folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookPrint.Tests
{
    public class PrintedMailTests : IDisposable
    {
        public void Dispose() => Host.ResetSettings();

        /// <summary>
        /// The body opens with a line that looks like a To: header, which shows that only the
        /// header block is filtered.
        /// </summary>
        private const string HeaderMail =
            "From: Alice <alice@example.com>\nDate: Mon, 7 Dec 2026 09:15:00 +0000\nTo: Bob <bob@example.com>\n" +
            "Cc: Carol <carol@example.com>\nSubject: Budget\nImportance: High\nAttachments: budget.xlsx\n" +
            "Message-ID: <1@example.com>\nFollow Up Flag: Follow up\nFlag Status: Flagged\n\n" +
            "To: whom it may concern, this body line stays\nThe body.\n";

        /// <summary>
        /// Each entry is how a header appears on the page; the Date header is printed as Sent.
        /// </summary>
        private static readonly string[] ShownLines = { "From: Alice", "Sent: Mon", "To: Bob", "Cc: Carol", "Subject: Budget", "Importance: High", "Attachments: budget.xlsx" };

        /// <summary>The PDF the print buttons make of the mail, as pdftotext reads it.</summary>
        private static string[] PagesOf(string eml, out string pdfBytes)
        {
            string pdf = OutlookMailWordPdfWorkflow.GeneratePdfAsync(new Outlook.MailItem(eml), int.MaxValue, CancellationToken.None).Result;
            // finally deletes the PDF even when reading it throws.
            try { return Read(pdf, out pdfBytes); }
            finally { File.Delete(pdf); }
        }

        private static string[] Read(string pdf, out string pdfBytes)
        {
            // The raw file text is returned too, so tests can look for PDF operators such as the
            // fill alpha.
            pdfBytes = File.ReadAllText(pdf);
            // pdftotext ends each page with a form feed, which leaves an empty piece after the
            // last split; Take with the page count drops it.
            return Host.Text(pdf).Split('\f').Take(Host.Pages(pdf)).ToArray();
        }

        private static string WriteTemp(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The box of the first word (pdftotext -bbox) matching text: xMin, yMin, xMax, yMax.</summary>
        private static double[] Box(string pdf, string text)
        {
            // text goes into the pattern as it stands; with no match the groups are empty,
            // double.Parse throws and the test fails.
            var word = Regex.Match(Host.Text(pdf, "-bbox"), "<word xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\" xMax=\"([\\d.]+)\" yMax=\"([\\d.]+)\">" + text + "</word>");
            // InvariantCulture reads the dot as the decimal mark whatever the machine's locale.
            return Enumerable.Range(1, 4).Select(i => double.Parse(word.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void HeaderLinesFollowTheShowSettingsAndTheMarginsAre12Cm()
        {
            Host.ResetSettings();
            string eml = WriteTemp("headers.eml", HeaderMail);

            // Index 0 is the first page, where the header block sits.
            string page = PagesOf(eml, out _)[0];
            foreach (string line in ShownLines)
                Assert.Contains(line, page);
            Assert.DoesNotContain("Message-ID", page);
            Assert.DoesNotContain("Follow Up Flag", page);
            Assert.DoesNotContain("Flag Status", page);
            Assert.Contains("To: whom it may concern, this body line stays", page);

            // With every Show flag at 0 no header line is printed, yet the body's To: line still
            // is.
            foreach (string name in new[] { "ShowTo", "ShowFrom", "ShowCc", "ShowImp", "ShowSent", "ShowSubject", "ShowAttachments" })
                Reg.SetInt(name, 0);
            page = PagesOf(eml, out _)[0];
            foreach (string line in ShownLines)
                Assert.DoesNotContain(line, page);
            Assert.Contains("To: whom it may concern, this body line stays", page);

            // Header rows in tables, after blank paragraphs, in an MHTML file as Outlook writes it.
            Host.ResetSettings();
            Reg.SetInt("ShowTo", 0);
            string mht = WriteTemp("mail_tables.mht",
                "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"b\"; type=\"text/html\"\r\n\r\n--b\r\n" +
                "Content-Type: text/html; charset=\"utf-8\"\r\n\r\n<html><body><p></p><p>&nbsp;</p>" +
                "<table><tr><td>Message-ID:</td><td>1@example.com</td></tr><tr><td>To:</td><td>Bob</td></tr></table>" +
                "<table><tr><td>From:</td><td>Alice</td></tr><tr><td>Flag Status:</td><td>Flagged</td></tr></table>" +
                "<p></p><p>Tables done.</p></body></html>\r\n--b--\r\n");
            // The private worker is called by reflection to export a hand-written MHTML file
            // directly, without a mail item.
            var export = typeof(OutlookMailWordPdfWorkflow).GetMethod("ExportMhtmlToPdfWorker", BindingFlags.NonPublic | BindingFlags.Static);
            string pdf = (string)export.Invoke(null, new object[] { mht, int.MaxValue });
            page = Read(pdf, out _)[0];
            Assert.DoesNotContain("Message-ID", page);
            Assert.DoesNotContain("Bob", page);
            Assert.DoesNotContain("Flag Status", page);
            Assert.Contains("From:", page);
            Assert.Contains("Tables done.", page);
            // The blank paragraphs above the tables are gone and the margins are 1.2 cm (34 pt).
            var from = Box(pdf, "From:");
            // The x range 33 to 35.5 brackets the 34-point left margin; yMin up to 48 leaves room
            // for the line's own height below the top margin.
            Assert.InRange(from[0], 33, 35.5);
            Assert.InRange(from[1], 34, 48);
            File.Delete(pdf);
        }

        [Fact]
        public void TheFooterFollowsThePageNumberFormat()
        {
            Host.ResetSettings();
            // Settings are not reset between rounds, so each round overwrites the last format; the
            // first round writes nothing and uses the value ResetSettings leaves.
            foreach (var (format, footer) in new[] { ("Page 2 of 10", "Page 1 / 3"), ("2", "1"), ("2/10", "1/3"), ("none", null) })
            {
                if (format != "Page 2 of 10")
                    Reg.SetString("PageNumberFormat", format);
                var pages = PagesOf(Host.Mail("long.eml"), out _);
                Assert.Equal(3, pages.Length);
                // The footer is the last non-blank line of page 1; with none, that line is the
                // body line that ends the page.
                string last = pages[0].Split('\n').Select(l => l.Trim()).Last(l => l.Length > 0);
                if (footer == null)
                    Assert.StartsWith("16. Item 16", last);
                else
                    Assert.Equal(footer, last);
            }
        }

        [Fact]
        public void TheWatermarkFollowsItsSettings()
        {
            Host.ResetSettings();
            Reg.SetString("WatermarkText", "WMARK");
            Reg.SetInt("WatermarkOpacity", 30);
            Reg.SetInt("WatermarkOrientation", 0);
            Reg.SetInt("WatermarkFontsize", 40);
            Reg.SetString("WatermarkCenterOnPage", "Y");

            var pages = PagesOf(Host.Mail("long.eml"), out string pdf);
            Assert.All(pages, page => Assert.Contains("WMARK", page));
            // Opacity 30 becomes 0.3, written as the fill alpha /ca in the PDF's graphics state.
            Assert.Contains("/ca 0.3 ", pdf);

            Reg.SetString("WatermarkFirstpageOnly", "Y");
            pages = PagesOf(Host.Mail("long.eml"), out _);
            Assert.Contains("WMARK", pages[0]);
            // With first page only set, pages 2 and 3 carry no watermark.
            Assert.DoesNotContain("WMARK", pages[1] + pages[2]);

            // WatermarkOffsetY holds the horizontal offset and WatermarkOffsetX the vertical one.
            Reg.SetString("WatermarkCenterOnPage", "N");
            Reg.SetInt("WatermarkOffsetY", 100);
            Reg.SetInt("WatermarkOffsetX", 300);
            string file = OutlookMailWordPdfWorkflow.GeneratePdfAsync(new Outlook.MailItem(Host.Mail("short.eml")), int.MaxValue, CancellationToken.None).Result;
            var box = Box(file, "WMARK");
            // Traced: OffsetY 100 puts xMin near 100, OffsetX 300 puts yMin near 300, and the
            // 40-point font gives a box 30 to 50 points tall.
            Assert.InRange(box[0], 95, 105);
            Assert.InRange(box[1], 290, 315);
            Assert.InRange(box[3] - box[1], 30, 50);

            Reg.SetInt("WatermarkOrientation", 90);
            File.Delete(file);
            file = OutlookMailWordPdfWorkflow.GeneratePdfAsync(new Outlook.MailItem(Host.Mail("short.eml")), int.MaxValue, CancellationToken.None).Result;
            var turned = Box(file, "WMARK");
            // At 90 degrees the word runs up the page, so its box is more than twice as tall as it
            // is wide.
            Assert.True(turned[3] - turned[1] > 2 * (turned[2] - turned[0]), "turned upright");
            File.Delete(file);
        }
    }
}
