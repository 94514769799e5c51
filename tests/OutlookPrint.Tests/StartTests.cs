/*
 * Checks start-up and shutdown of the add-in in the in-process host: the build and Pdfium lines in
 * the log, the Word pre-warm, both ribbons' buttons, the logging switch, cleanup on quit, and the
 * add-in's registry key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AddinExpress.MSO;
using Microsoft.Win32;
using NLog;
using OutlookHost;
using Xunit;

namespace OutlookPrint.Tests
{
    public class StartTests : IDisposable
    {
        public void Dispose() => Host.ResetSettings();

        /// <summary>
        /// Both ribbons must show these captions in this order.
        /// </summary>
        private static readonly string[] Buttons = { "Preview Print", "1st Page", "All Pages" };

        [Fact]
        public void StartLogsTheBuildRunsStartupAndShowsBothRibbons()
        {
            Host.ResetSettings();
            int warmed = Host.Count("Word instance pre-warmed successfully");

            Program.Start(new[] { Host.Mail("short.eml") });

            var version = typeof(AddinModule).Assembly.GetName().Version;
            // An automatic build number counts days from the base date on this line, so adding
            // them gives the build day.
            var built = new DateTime(2000, 1, 1).AddDays(version.Build);
            // This holds only for an assembly built within the last two days.
            Assert.InRange(built, DateTime.Today.AddDays(-2), DateTime.Today);
            Assert.Contains($"Outlook Print starting up 1.0.{version.Build} [{built:yyyy-MM-dd}]", Host.Log());
            Assert.Contains("Pdfium is loaded", Host.Log());
            // Pre-warming finishes after Start returns, so the test polls the log for one more
            // success line.
            Host.WaitFor(() => Host.Count("Word instance pre-warmed successfully") > warmed, "Word to be pre-warmed");
            Assert.Equal(Buttons, Program.RibbonButtons(ADXRibbons.Outlook).Select(b => b.Caption));
            Assert.Equal(Buttons, Program.RibbonButtons(ADXRibbons.Inspector).Select(b => b.Caption));
        }

        [Fact]
        public void LoggingSetToZeroSuspendsTheLog()
        {
            // Brings NLog's suspend counter back to zero, whatever earlier starts did to it.
            while (LogManager.IsLoggingEnabled())
                LogManager.SuspendLogging();
            LogManager.ResumeLogging();
            Host.ResetSettings();
            // With logging set to 0, Start must not write its start-up line.
            Reg.SetInt("logging", 0);
            int started = Host.Count("Outlook Print starting up");
            try
            {
                Program.Start(new[] { Host.Mail("short.eml") });
                Assert.Equal(started, Host.Count("Outlook Print starting up"));
            }
            finally
            {
                Host.ResetSettings();
                // Lifts any suspension the start left behind, so later tests can log again.
                LogManager.ResumeLogging();
            }
        }

        [Fact]
        public void QuitClosesWordAndDeletesTheTempFolder()
        {
            string temp = Path.Combine(Path.GetTempPath(), "OutlookPrint");
            Directory.CreateDirectory(temp);
            // A leftover file makes the folder non-empty, so Quit has to remove its contents as
            // well.
            File.WriteAllText(Path.Combine(temp, "mail_left.pdf"), "");
            int warmed = Host.Count("Word instance pre-warmed successfully");
            var app = Program.Start(new[] { Host.Mail("short.eml") });
            // Waiting for the pre-warm means a Word instance exists for Quit to close.
            Host.WaitFor(() => Host.Count("Word instance pre-warmed successfully") > warmed, "Word to be pre-warmed");
            int quits = Host.Count("Outlook is shutting down, cleaning up...");

            app.Quit();

            Assert.Equal(quits + 1, Host.Count("Outlook is shutting down, cleaning up..."));
            Assert.False(Directory.Exists(temp));
            // The private static _word field is null once Word has been closed.
            Assert.Null(typeof(OutlookMailWordPdfWorkflow).GetField("_word", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void RegisterAddsTheOutlookAddinKeyAndUnregisterRemovesIt()
        {
            const string key = @"Software\Microsoft\Office\Outlook\Addins\OutlookPrint.AddinModule";

            // LoadBehavior 3 under the current user's Outlook Addins key marks an add-in that
            // loads at start-up.
            AddinModule.AddinRegister(typeof(AddinModule));
            using (var added = Registry.CurrentUser.OpenSubKey(key))
                Assert.Equal(3, added.GetValue("LoadBehavior"));

            AddinModule.AddinUnregister(typeof(AddinModule));
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }
    }
}
