/*
 * Checks the 1st Page and All Pages buttons and their failure messages by counting the print jobs
 * that Host.PrintJobs collects while a ribbon click runs to its end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using AddinExpress.MSO;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookPrint.Tests
{
    public class PrintTests : IDisposable
    {
        public void Dispose() => Host.ResetSettings();

        [Fact]
        public void FirstPageFromTheExplorerSelectionPrintsOnePage()
        {
            Host.ResetSettings();
            var app = Program.Start(new[] { Host.Mail("long.eml") });
            app.ActiveExplorer().Selection.Items.Add(app.Mails[0]);

            // ClickAndWait returns only once the click has finished, so every job the click caused
            // is collected.
            var jobs = Host.PrintJobs(() => Host.ClickAndWait("1st Page", ADXRibbons.Outlook, app.ActiveExplorer()));

            Assert.Single(jobs);
            Assert.Equal(1, Host.Pages(jobs[0]));
        }

        [Fact]
        public void AllPagesFromTheInspectorPrintsEveryPage()
        {
            Host.ResetSettings();
            var app = Program.Start(new[] { Host.Mail("long.eml") });
            app.Inspector = new Outlook.Inspector(app.Mails[0]);
            // The expected page count comes from the same PDF export the button uses, and the file
            // is deleted so it does not stay in the temp folder.
            string exported = OutlookMailWordPdfWorkflow.GeneratePdfAsync(app.Mails[0], int.MaxValue, CancellationToken.None).Result;
            int pages = Host.Pages(exported);
            File.Delete(exported);

            var jobs = Host.PrintJobs(() => Host.ClickAndWait("All Pages", ADXRibbons.Inspector, app.ActiveInspector()));

            // More than one page lets this test tell All Pages apart from 1st Page.
            Assert.True(pages > 1);
            Assert.Single(jobs);
            Assert.Equal(pages, Host.Pages(jobs[0]));
        }

        [Fact]
        public void NoMailOrATimeoutShowsAMessageAndPrintsNothing()
        {
            Host.ResetSettings();
            var app = Program.Start(new[] { Host.Mail("short.eml") });
            // Log counts are taken before each click and compared as a difference, since earlier
            // tests add the same lines.
            int noMail = Host.Count("No mail item found for this window/selection.");

            int boxes = 0;
            var jobs = Host.PrintJobs(() => boxes = Host.DismissMessageBoxes(() => Host.ClickAndWait("1st Page", ADXRibbons.Outlook, app.ActiveExplorer())));

            Assert.Equal(1, boxes);
            Assert.Equal(noMail + 1, Host.Count("No mail item found for this window/selection."));
            Assert.Empty(jobs);

            // A timeout of 0 seconds, with the mail now selected, takes the click past the no-mail
            // check and into the timed PDF step.
            Reg.SetInt("PDFGenTimeout", 0);
            app.ActiveExplorer().Selection.Items.Add(app.Mails[0]);
            int timedOut = Host.Count("PDF generation timed out after 0 seconds.");

            // Word stays busy during the click, as a slow Word would, so the timeout comes first.
            var wordLock = typeof(OutlookMailWordPdfWorkflow).GetField("_wordLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (wordLock)
                jobs = Host.PrintJobs(() => boxes = Host.DismissMessageBoxes(() => Host.ClickAndWait("All Pages", ADXRibbons.Outlook, app.ActiveExplorer())));

            Assert.Equal(1, boxes);
            Assert.Equal(timedOut + 1, Host.Count("PDF generation timed out after 0 seconds."));
            Assert.Empty(jobs);
        }
    }
}
