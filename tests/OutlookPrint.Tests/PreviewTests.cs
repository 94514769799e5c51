/*
 * Drives the preview window by two routes: a ribbon click through Add-in Express on a host started
 * in-process, and a real button click on the host's own explorer window, whose Main runs on its
 * own STA thread. Each test starts from reset settings and reads and writes them through Reg.
 * Controls are found by name through Host.Find, so renaming a control on a form breaks these
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using OutlookHost;
using Xunit;

namespace OutlookPrint.Tests
{
    public class PreviewTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterward, so this reset runs
        /// after every test, failing ones included, and saved values do not leak into the next
        /// test.
        /// </summary>
        public void Dispose() => Host.ResetSettings();

        private static Microsoft.Office.Interop.Outlook.Application StartWith(string mail)
        {
            // The mail must be in the explorer selection before a ribbon click, because with no
            // selection the print commands only show a no-mail message.
            var app = Program.Start(new[] { Host.Mail(mail) });
            app.ActiveExplorer().Selection.Items.Add(app.Mails[0]);
            return app;
        }

        /// <summary>Clicks Preview Print, lets choose act on the preview, and waits for the click to end.</summary>
        private static void Preview(Microsoft.Office.Interop.Outlook.Application app, Action<PdfPreviewForm> choose)
        {
            // Host.Click returns with the click still running on another thread, so choose can
            // work on the preview while it is open; Join then waits up to 60 seconds for the click
            // to end.
            var click = Host.Click("Preview Print", ADXRibbons.Outlook, app.ActiveExplorer());
            choose(Host.WaitForForm<PdfPreviewForm>());
            Assert.True(click.Join(TimeSpan.FromSeconds(60)));
        }

        /// <summary>
        /// Starts the host as a user does, its Main on a thread of its own, and selects the mail in
        /// its explorer window. The window stays open: closing it quits, which StartTests check.
        /// </summary>
        private static Form StartHost(string mail)
        {
            // Main runs a message loop that does not return while the window is open, so it gets
            // its own thread; Windows Forms needs STA, and IsBackground keeps this thread from
            // holding the test process open.
            var main = new Thread(() => Program.Main(new[] { Host.Mail(mail) })) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // The explorer is found by its caption, which makes the test wait until Main has built
            // it.
            var explorer = Host.WaitForForm<Form>(form => form.Text == "Inbox - Outlook");
            // The list box belongs to Main's thread, so it is set through Invoke; index 0 is the
            // one mail passed on the command line.
            explorer.Invoke(new Action(() => explorer.Controls.OfType<ListBox>().Single().SelectedIndex = 0));
            return explorer;
        }

        /// <summary>
        /// Clicks the explorer window's Preview Print on that window's thread, as a user's click
        /// does, checks that the window takes calls while the preview, on a UI thread and not the
        /// pool, is open, lets choose act on the preview, and checks that the window then takes the
        /// next call.
        /// </summary>
        private static void Preview(Form explorer, Action<PdfPreviewForm> choose)
        {
            var button = explorer.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Preview Print");
            // BeginInvoke posts the click to the window's thread and returns, so the test can go
            // on to wait for the preview.
            explorer.BeginInvoke(new Action(button.PerformClick));
            var preview = Host.WaitForForm<PdfPreviewForm>();
            // An empty call posted to the explorer completes only when its message loop is free,
            // so a preview that held the explorer thread would make this wait time out after 60
            // seconds.
            Assert.True(explorer.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)));
            // The check runs on the preview's own thread through Invoke.
            Assert.False((bool)preview.Invoke(new Func<bool>(() => Thread.CurrentThread.IsThreadPoolThread)));
            choose(preview);
            // The same check after choose shows that closing the preview or printing from it
            // leaves the explorer working.
            Assert.True(explorer.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public void PreviewPrintsTheChosenPagesOnTheChosenPrinter()
        {
            Host.ResetSettings();
            // A printer name that is not in the list leaves printerList with no selection, which
            // the first round asserts as index -1.
            Reg.SetCurrentPrinter("Removed");
            var explorer = StartHost("long.eml");

            var jobs = Host.PrintJobs(() => Preview(explorer, form => form.Invoke(new Action(() =>
            {
                // long.eml renders to three pages, so the page spinner tops out at 3.
                Assert.Equal(3, (int)Host.Find<NumericUpDown>(form, "pagesValue").Maximum);
                Assert.Equal(-1, Host.Find<ComboBox>(form, "printerList").SelectedIndex);
                Host.Find<ComboBox>(form, "printerList").SelectedItem = "PDF";
                Host.Find<NumericUpDown>(form, "pagesValue").Value = 2;
                // Printing the first 2 pages on PDF yields a two-page job and stores PDF as the
                // current printer.
                Host.Find<Button>(form, "printFirstButton").PerformClick();
            }))));
            Assert.Equal("PDF", Reg.GetCurrentPrinter());
            Assert.Equal(2, Host.Pages(jobs.Single()));

            // The same explorer opens a second preview, and the printer chosen in the first round
            // is preselected from the stored setting.
            jobs = Host.PrintJobs(() => Preview(explorer, form => form.Invoke(new Action(() =>
            {
                Assert.Equal("PDF", Host.Find<ComboBox>(form, "printerList").SelectedItem);
                Host.Find<Button>(form, "printAllButton").PerformClick();
            }))));
            Assert.Equal(3, Host.Pages(jobs.Single()));

            // Closing the preview without pressing a print button yields no print job.
            jobs = Host.PrintJobs(() => Preview(explorer, form => form.Invoke(new Action(form.Close))));
            Assert.Empty(jobs);
        }

        [Fact]
        public void WatermarkFromThePreviewRedrawsItWithTheWatermark()
        {
            Host.ResetSettings();
            Reg.SetInt("WatermarkOrientation", 0);
            var app = StartWith("short.eml");

            Preview(app, first =>
            {
                // BeginInvoke keeps the test thread free to find and fill the dialog that the
                // watermark button opens.
                first.BeginInvoke(new Action(() => Host.Find<Button>(first, "watermarkButton").PerformClick()));
                var dialog = Host.WaitForForm<WatermarkDialog>();
                dialog.Invoke(new Action(() =>
                {
                    Host.Find<TextBox>(dialog, "watermarkText").Text = "DRAFT";
                    Host.Find<Button>(dialog, "okButton").PerformClick();
                }));
                // Confirming the dialog opens a new preview; the filter skips first, so the new
                // window is the one returned.
                var second = Host.WaitForForm<PdfPreviewForm>(form => form != first);
                // The newest mail_*.pdf in the temp OutlookPrint folder is taken as the one just
                // drawn with the watermark, since older files may remain there.
                string pdf = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "OutlookPrint")).GetFiles("mail_*.pdf")
                    .OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
                Assert.Contains("DRAFT", Host.Text(pdf));
                // Closing the second preview lets the click that Preview joins come to an end.
                second.Invoke(new Action(second.Close));
            });
            // OK in the dialog also saved the text to the registry.
            Assert.Equal("DRAFT", Reg.GetString("WatermarkText", ""));
        }

        [Fact]
        public void WatermarkDialogLoadsDefaultsAppliesAndCancels()
        {
            Host.ResetSettings();
            // The dialog is shown without a host, so only its loading from and saving to the
            // registry are exercised.
            using (var dialog = new WatermarkDialog())
            {
                dialog.Show();
                // These are the values after a reset; XOffset starts disabled because centerOnPage
                // starts checked.
                Assert.Equal("", Host.Find<TextBox>(dialog, "watermarkText").Text);
                Assert.Equal(70, Host.Find<NumericUpDown>(dialog, "OpacityValue").Value);
                Assert.Equal(315, Host.Find<NumericUpDown>(dialog, "OrientationValue").Value);
                Assert.Equal("72", Host.Find<ComboBox>(dialog, "FontSize").Text);
                Assert.Equal(200, Host.Find<NumericUpDown>(dialog, "YOffset").Value);
                Assert.Equal(400, Host.Find<NumericUpDown>(dialog, "XOffset").Value);
                Assert.False(Host.Find<NumericUpDown>(dialog, "XOffset").Enabled);

                Host.Find<CheckBox>(dialog, "centerOnPage").Checked = false;
                Assert.True(Host.Find<NumericUpDown>(dialog, "XOffset").Enabled);
                Host.Find<TextBox>(dialog, "watermarkText").Text = "COPY";
                Host.Find<NumericUpDown>(dialog, "OpacityValue").Value = 40;
                Host.Find<NumericUpDown>(dialog, "OrientationValue").Value = 90;
                // A size typed into the box, not one of its list.
                Host.Find<ComboBox>(dialog, "FontSize").Text = "30";
                Host.Find<NumericUpDown>(dialog, "YOffset").Value = 150;
                Host.Find<NumericUpDown>(dialog, "XOffset").Value = 250;
                // OK saves every field; traced through the asserts below, YOffset's 150 lands in
                // WatermarkOffsetX, XOffset's 250 lands in WatermarkOffsetY, and the unchecked box
                // is stored as N.
                Host.Find<Button>(dialog, "okButton").PerformClick();
            }
            Assert.Equal("COPY", Reg.GetString("WatermarkText", ""));
            Assert.Equal(40, Reg.GetInt("WatermarkOpacity", 0));
            Assert.Equal(90, Reg.GetInt("WatermarkOrientation", 0));
            Assert.Equal(30, Reg.GetInt("WatermarkFontsize", 0));
            Assert.Equal(150, Reg.GetInt("WatermarkOffsetX", 0));
            Assert.Equal(250, Reg.GetInt("WatermarkOffsetY", 0));
            Assert.Equal("N", Reg.GetString("WatermarkCenterOnPage", ""));

            // A fresh dialog loads the saved values, and Cancel leaves the stored text as COPY
            // despite the edit to OTHER.
            using (var dialog = new WatermarkDialog())
            {
                dialog.Show();
                Assert.Equal("COPY", Host.Find<TextBox>(dialog, "watermarkText").Text);
                Assert.Equal("30", Host.Find<ComboBox>(dialog, "FontSize").Text);
                Host.Find<TextBox>(dialog, "watermarkText").Text = "OTHER";
                Host.Find<Button>(dialog, "cancelButton").PerformClick();
            }
            Assert.Equal("COPY", Reg.GetString("WatermarkText", ""));
        }
    }
}
