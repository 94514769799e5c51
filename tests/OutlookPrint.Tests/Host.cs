using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Win32;
using OutlookHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookPrint.Tests
{
    /// <summary>
    /// What the tests share: the sample mails, the settings, the log, clicks as the host makes
    /// them, the open windows, and the jobs that the cups-pdf queue writes to $HOME/PDF.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Mono hands the work of every Windows Forms synchronization context to the thread that
        /// made the process's first control. This thread makes it before any test runs and keeps
        /// taking that work, as Outlook's UI thread does.
        /// </summary>
        static Host()
        {
            var made = new ManualResetEventSlim();
            var ui = new Thread(() => { new Control(); made.Set(); Application.Run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            made.Wait();
        }

        public static string Mail(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mails", name);

        public static void ResetSettings() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\OutlookPrint", false);

        public static string Log()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OutlookPrint", "Logs", "OutlookPrint-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            if (!File.Exists(path))
                return "";
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public static int Count(string logText) => Regex.Matches(Log(), Regex.Escape(logText)).Count;

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Clicks the ribbon button on a thread of its own, with no synchronization context.</summary>
        public static Thread Click(string caption, ADXRibbons ribbon, object context)
        {
            var button = Program.RibbonButtons(ribbon).Single(b => b.Caption == caption);
            var thread = new Thread(() => button.Click(context)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>Clicks 1st Page or All Pages and waits until the print job has been handed on.</summary>
        public static void ClickAndWait(string caption, ADXRibbons ribbon, object context)
        {
            int done = Count("Print task completed successfully");
            Click(caption, ribbon, context);
            WaitFor(() => Count("Print task completed successfully") > done, caption);
        }

        /// <summary>
        /// A shown form of another thread, once Invoke goes to that thread: Mono runs Invoke on the
        /// calling thread until the form's handle is made, and may run Load meanwhile.
        /// </summary>
        public static T WaitForForm<T>(Func<T, bool> which = null) where T : Form
        {
            T form = null;
            WaitFor(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => !f.IsDisposed && f.Visible && f.InvokeRequired && (which == null || which(f)))) != null, typeof(T).Name);
            return form;
        }

        public static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>Closes every message box while action runs; returns how many there were.</summary>
        public static int DismissMessageBoxes(Action action)
        {
            int closed = 0;
            bool running = true;
            var closer = new Thread(() =>
            {
                while (running)
                {
                    foreach (var box in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name.Contains("MessageBox") && f.IsHandleCreated && f.Visible).ToList())
                    {
                        try { box.Invoke(new Action(box.Close)); closed++; } catch (Exception) { /* closed meanwhile */ }
                    }
                    Thread.Sleep(200);
                }
            }) { IsBackground = true };
            closer.Start();
            try { action(); }
            finally { running = false; closer.Join(); }
            return closed;
        }

        private static string PdfFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        private static string[] Printed() => Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf") : new string[0];

        private static void WaitForQueue() => WaitFor(() => Run("lpstat", "-o").Trim().Length == 0, "the print queue to empty");

        /// <summary>Runs print and returns the PDFs that the printer wrote meanwhile.</summary>
        public static List<string> PrintJobs(Action print)
        {
            WaitForQueue();
            var before = new HashSet<string>(Printed());
            print();
            WaitForQueue();
            Thread.Sleep(1000);
            return Printed().Where(f => !before.Contains(f)).ToList();
        }

        public static int Pages(string pdf) => int.Parse(Regex.Match(Run("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value);

        public static string Text(string pdf, string options = "-layout") => Run("pdftotext", options + " \"" + pdf + "\" -");

        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
