/*
 * Hosts the Outlook add-in and builds two ribbon tabs, one on the main window's mail tab and one
 * on the message read window. Each tab has three buttons that share the same three click handlers.
 * Each handler gets the Outlook application and the active window handle, then hands printing to
 * OutlookMailWordPdfWorkflow with a page range and a flag. The constructor sets up logging and the
 * global exception handlers first. Startup then initialises Pdfium and pre-warms Word in the
 * background, and Outlook's Quit event disposes Word once and deletes the add-in's temp folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;
using NLog;
using System.Reflection;
using System.Windows.Forms;

namespace OutlookPrint
{
	// This Add-in has two ribbon tabs - one showing in message inspections and the other for the main Outlook Explorer ribbon

	[Guid("25609AA0-C6D0-44BC-AE2E-7C1AD212572A")]
	[ProgId("OutlookPrint.AddinModule")]
	public class AddinModule : ADXAddinModule
	{
		/// <summary>
		/// Static, so Word is disposed at most once per process even if Quit fires again. It is set
		/// after the dispose attempt, even when that attempt throws.
		/// </summary>
		private static bool _wordDisposed = false;
		/// <summary>
		/// Hides the base property by casting the base instance. It yields null when the running
		/// module is not an AddinModule.
		/// </summary>
		public static new AddinModule CurrentInstance
		{
			get
			{
				return ADXAddinModule.CurrentInstance as AddinModule;
			}
		}

		/// <summary>
		/// Null when the host application is not Outlook.
		/// </summary>
		public Outlook._Application OutlookApp => HostApplication as Outlook._Application;

		#region Component Designer generated code

		private ADXOutlookAppEvents adxOutlookEvents;
		private IContainer components;

		public AddinModule()
		{
			// Called before any control or dialog is created, so visual styles apply to the
			// add-in's message boxes and dialogs.
			Application.EnableVisualStyles();

			InitializeComponent();

			this.AddinStartupComplete += AddinModule_AddinStartupComplete;

            // Created only after InitializeComponent has assigned components, so the events object
            // joins that container and is disposed with it in Dispose.
            adxOutlookEvents = new ADXOutlookAppEvents(components);
            this.adxOutlookEvents.Quit += AdxOutlookEvents_Quit;

            // Creating the directory first gives Logging.Configure an existing folder for its file
            // target. CreateDirectory does nothing when the folder already exists.
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookPrint", "Logs");
            Directory.CreateDirectory(logDir);
            Logging.Configure(logDir);
            // Logging is configured in either case; this setting only decides whether NLog output
            // is resumed or suspended.
            if (Reg.GetBool("logging",1))
                LogManager.ResumeLogging();
            else
                LogManager.SuspendLogging();

            var log = Logging.Log;

            // Registered after logging is configured, so the handlers can write to the log file
            // from their first call.
            SetupGlobalExceptionHandlers();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Derives a date from the version: Build counts days after 2000-01-01 and
            // MinorRevision counts two-second steps. For example, Build 31 gives 2000-02-01, and
            // only the date part reaches the log.
            DateTime date = new DateTime(2000, 1, 1);
            date = date.AddDays(version.Build);
            date = date.AddSeconds(version.MinorRevision * 2);
            log.Info("Outlook Print starting up " + version.Major + "." + version.Minor + "." + version.Build + " [" + date.ToString("yyyy-MM-dd") + "]");
        }

        /// <summary>
        /// Any failure here is logged rather than thrown back into the host.
        /// </summary>
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            try
            {
                // Initialize Pdfium bootstrap
                PdfiumBootstrap.Initialize();
				// Pre-warm Word
				_ = System.Threading.Tasks.Task.Run(async () =>
				{
					// Nothing awaits the Task.Run task, so this inner catch is the only place a
					// pre-warm failure is seen.
					try
					{
						await OutlookMailWordPdfWorkflow.PreWarmWordAsync();
					}
					catch (Exception ex)
					{
						Logging.Log.Error(ex, "Failed to pre-warm Word during startup");
					}
				});
			}
			catch (Exception ex)
            {
                Logging.Log.Error(ex, "Exception in AddinStartupComplete");
            }
        }

		/// <summary>
		/// Every step is wrapped so that shutdown never throws back into Outlook. Errors from Word
		/// disposal and from deleting the temp folder are swallowed.
		/// </summary>
		private void AdxOutlookEvents_Quit(object sender, EventArgs e)
		{
			try
			{
				Logging.Log.Info("Outlook is shutting down, cleaning up...");
				// A second Quit returns here, skipping both the Word disposal and the temp-folder
				// deletion.
				if (_wordDisposed)
					return;
				try { OutlookMailWordPdfWorkflow.DisposeWord(); } catch { }
				_wordDisposed = true;
				// Clean up temp artifacts
				string tempFolder = Path.GetTempPath() + @"OutlookPrint\";
				try
				{
					// The recursive delete removes the OutlookPrint folder under the temp path
					// together with everything in it.
					if (Directory.Exists(tempFolder))
						Directory.Delete(tempFolder, true);
				}
				catch { /* ignore cleanup issues */ }
			}
			catch (Exception ex)
			{
				Logging.Log.Error(ex, "Exception in AdxOutlookEvents_Quit");
			}
		}

        private void SetupGlobalExceptionHandlers()
        {
            // Treat UI exceptions as non-terminating so Outlook can continue
            try
            {
                // This throws if a window already exists on the thread, hence the empty catch.
                // CatchException sends UI exceptions to Application.ThreadException instead of
                // ending the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }
            catch { }

            // The three hooks cover domain-wide crashes, WinForms UI-thread exceptions and faulted
            // tasks that nobody awaited. Each handler falls back to a temp file if logging itself
            // fails.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.ThreadException += Application_ThreadException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var log = Logging.Log;
            try
            {
                // ExceptionObject can be a non-Exception object thrown from non-CLR code, so that
                // case is logged through its string form.
                if (e.ExceptionObject is Exception ex)
                    log.Fatal(ex, "Unhandled exception in AppDomain. IsTerminating: {0}", e.IsTerminating);
                else
                    log.Fatal("Unhandled non-CLR exception in AppDomain: {0}. IsTerminating: {1}", e.ExceptionObject, e.IsTerminating);
            }
            catch
            {
                // fallback: write to a simple file if logging fails
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "OutlookPrint_CriticalError.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} - Critical unhandled exception, logging failed\r\n", DateTime.Now)); } catch { }
            }
        }

        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            var log = Logging.Log;
            try
            {
                log.Error(e.Exception, "Unhandled exception on UI thread");
            }
            catch
            {
                // All three fallbacks append to the same OutlookPrint_CriticalError.txt in the
                // temp folder, and a failure there is ignored.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "OutlookPrint_CriticalError.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} - UI thread exception: {1}\r\n", DateTime.Now, e.Exception)); } catch { }
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            var log = Logging.Log;
            try
            {
                log.Error(e.Exception, "Unobserved task exception");
                // Marking the exception observed in both paths keeps the runtime's unobserved-task
                // escalation policy from acting on it.
                e.SetObserved();
            }
            catch
            {
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "OutlookPrint_CriticalError.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} - Unobserved task exception: {1}\r\n", DateTime.Now, e.Exception)); } catch { }
                e.SetObserved();
            }
        }

		// Required by Add-in Express - do not modify
		// the following method
		public override IContainer GetContainer()
		{
			// Created on demand, so callers always get a container even while components is still
			// null.
			if (components == null)
				components = new Container();
			return components;
		}

		/// <summary>
		/// Runs during COM registration and unregistration of the assembly; both methods forward
		/// the type to the Add-in Express helpers.
		/// </summary>
		[ComRegisterFunction()]
		public static void AddinRegister(Type t)
		{
			ADXAddinModule.ADXRegister(t);
		}

		[ComUnregisterFunction()]
		public static void AddinUnregister(Type t)
		{
			ADXAddinModule.ADXUnregister(t);
		}

		public override void UninstallControls()
		{
			base.UninstallControls();
		}

		#endregion

        private ADXRibbonTab adxRibbonTab1;
        private ADXRibbonGroup adxRibbonGroup1;
        private ADXRibbonButton adxRibbonButton1;
        private ADXRibbonGroup adxRibbonGroup2;
        private ADXRibbonButton adxRibbonButton2;
		private System.Windows.Forms.ImageList imageList1;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton4;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton3;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton5;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton6;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton7;

        protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposing the container also disposes every component built with it, including
				// the ribbon controls and adxOutlookEvents.
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

        /// <summary>
        /// Builds the ribbon layout. Group1 on the explorer's TabMail holds buttons 1, 4 and 5, and
        /// group2 on the inspector's TabReadMessage holds 2, 6 and 7. Matching buttons share the
        /// preview, first-page and all-pages handlers. Each Image value indexes imageList1, whose
        /// entries 0 to 2 come from the resource stream.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton4 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton5 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonGroup2 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton2 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.adxRibbonButton3 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton6 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton7 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            // 
            // readMessageTab
            // 
            AddinExpress.MSO.ADXRibbonTab readMessageTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            readMessageTab.Caption = "Quick Print";
            readMessageTab.Controls.Add(this.adxRibbonGroup2);
            readMessageTab.Id = "adxRibbonTab_013b2be3-d531-4ca4-ac93-354dd4803cf3";
            readMessageTab.IdMso = "TabReadMessage";
            readMessageTab.Ribbons = AddinExpress.MSO.ADXRibbons.Inspector;
            // 
            // adxRibbonTab1
            // 
            this.adxRibbonTab1.Caption = "Quick Print";
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab1.Id = "adxRibbonTab_013b2be3-d531-4ca4-ac93-354dd4803cf3";
            this.adxRibbonTab1.IdMso = "TabMail";
            this.adxRibbonTab1.Ribbons = AddinExpress.MSO.ADXRibbons.Outlook;
            // 
            // adxRibbonGroup1
            // 
            this.adxRibbonGroup1.Caption = "Outlook Quick Print";
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton1);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton4);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton5);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_013b2be3-d531-4ca4-ac93-354dd4803cf3";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.Outlook;
            // 
            // adxRibbonButton1
            // 
            this.adxRibbonButton1.Caption = "Preview Print";
            this.adxRibbonButton1.Id = "expl_adxRibbonButton_013b2be3-d531-4ca4-ac93-354dd4803cf3";
            this.adxRibbonButton1.Image = 0;
            this.adxRibbonButton1.ImageList = this.imageList1;
            this.adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton1.Ribbons = AddinExpress.MSO.ADXRibbons.Outlook;
            this.adxRibbonButton1.ScreenTip = "Quick Print With Preview";
            this.adxRibbonButton1.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton1.SuperTip = "Quick print with preview\r\nAlso allows printer to be selected";
            this.adxRibbonButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.preview_OnClick);
            // 
            // adxRibbonButton4
            // 
            this.adxRibbonButton4.Caption = "1st Page";
            this.adxRibbonButton4.Id = "expl_adxRibbonButton_ce57668ebe2b4ac3869efdf6bd7b4b71";
            this.adxRibbonButton4.Image = 1;
            this.adxRibbonButton4.ImageList = this.imageList1;
            this.adxRibbonButton4.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton4.Ribbons = AddinExpress.MSO.ADXRibbons.Outlook;
            this.adxRibbonButton4.ScreenTip = "Quick Print First Page Only";
            this.adxRibbonButton4.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton4.SuperTip = "Print just the first page of the email with no print preview";
            this.adxRibbonButton4.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.firstPage_OnClick);
            // 
            // adxRibbonButton5
            // 
            this.adxRibbonButton5.Caption = "All Pages";
            this.adxRibbonButton5.Id = "expl_adxRibbonButton_c6d1879c9a094a4fba70efe07113adca";
            this.adxRibbonButton5.Image = 2;
            this.adxRibbonButton5.ImageList = this.imageList1;
            this.adxRibbonButton5.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton5.Ribbons = AddinExpress.MSO.ADXRibbons.Outlook;
            this.adxRibbonButton5.ScreenTip = "Print All Pages";
            this.adxRibbonButton5.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton5.SuperTip = "Print All Pages of the Email";
            this.adxRibbonButton5.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.allPages_OnClick);
            // 
            // adxRibbonGroup2
            // 
            this.adxRibbonGroup2.Caption = "Outlook Quick Print";
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton2);
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton6);
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton7);
            this.adxRibbonGroup2.Id = "adxRibbonGroup_f8f1aa38-a47a-46e3-b30e-b2d61c5312c2";
            this.adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup2.Ribbons = AddinExpress.MSO.ADXRibbons.Inspector;
            // 
            // adxRibbonButton2
            // 
            this.adxRibbonButton2.Caption = "Preview Print";
            this.adxRibbonButton2.Id = "adxRibbonButton_f8f1aa38-a47a-46e3-b30e-b2d61c5312c2";
            this.adxRibbonButton2.Image = 0;
            this.adxRibbonButton2.ImageList = this.imageList1;
            this.adxRibbonButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton2.Ribbons = AddinExpress.MSO.ADXRibbons.Inspector;
            this.adxRibbonButton2.ScreenTip = "Quick Print With Preview";
            this.adxRibbonButton2.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton2.SuperTip = "Quick print with preview\r\nAlso allows printer to be selected\r\n";
            this.adxRibbonButton2.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.preview_OnClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "button_image.png");
            this.imageList1.Images.SetKeyName(1, "print_first.png");
            this.imageList1.Images.SetKeyName(2, "print_all.png");
            // 
            // adxRibbonButton3
            // 
            this.adxRibbonButton3.Id = "adxRibbonButton_f07ef3843ce6406480cff9fbe8da43e3";
            this.adxRibbonButton3.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton3.Ribbons = ((AddinExpress.MSO.ADXRibbons)((((((((((((((((AddinExpress.MSO.ADXRibbons.Outlook | AddinExpress.MSO.ADXRibbons.Excel) 
            | AddinExpress.MSO.ADXRibbons.Word) 
            | AddinExpress.MSO.ADXRibbons.Inspector) 
            | AddinExpress.MSO.ADXRibbons.PowerPoint) 
            | AddinExpress.MSO.ADXRibbons.PPT_Presentation) 
            | AddinExpress.MSO.ADXRibbons.PPT_Show) 
            | AddinExpress.MSO.ADXRibbons.PPT_Addin) 
            | AddinExpress.MSO.ADXRibbons.PPT_Dialog) 
            | AddinExpress.MSO.ADXRibbons.Publisher) 
            | AddinExpress.MSO.ADXRibbons.Project) 
            | AddinExpress.MSO.ADXRibbons.Visio) 
            | AddinExpress.MSO.ADXRibbons.Visio_ShapesWindow) 
            | AddinExpress.MSO.ADXRibbons.Visio_Dialog) 
            | AddinExpress.MSO.ADXRibbons.Access) 
            | AddinExpress.MSO.ADXRibbons.OneNote)));
            // 
            // adxRibbonButton6
            // 
            this.adxRibbonButton6.Caption = "1st Page";
            this.adxRibbonButton6.Id = "adxRibbonButton_bf970ece4e45482c9b98144fa7e413a7";
            this.adxRibbonButton6.Image = 1;
            this.adxRibbonButton6.ImageList = this.imageList1;
            this.adxRibbonButton6.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton6.Ribbons = AddinExpress.MSO.ADXRibbons.Inspector;
            this.adxRibbonButton6.ScreenTip = "Quick Print First Page Only";
            this.adxRibbonButton6.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton6.SuperTip = "Print just the first page of the email with no print preview";
            this.adxRibbonButton6.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.firstPage_OnClick);
            // 
            // adxRibbonButton7
            // 
            this.adxRibbonButton7.Caption = "All Pages";
            this.adxRibbonButton7.Id = "adxRibbonButton_29561938b7d7485e9dde12cf6686b3f4";
            this.adxRibbonButton7.Image = 2;
            this.adxRibbonButton7.ImageList = this.imageList1;
            this.adxRibbonButton7.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton7.Ribbons = AddinExpress.MSO.ADXRibbons.Inspector;
            this.adxRibbonButton7.ScreenTip = "Print All pages";
            this.adxRibbonButton7.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButton7.SuperTip = "Print All Pages of the Email";
            this.adxRibbonButton7.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.allPages_OnClick);
            // 
            // AddinModule
            // 
            this.AddinName = "Outlook Print";
            this.RegisterForAllUsers = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
        }

		#region Event Handlers

		/// <summary>
		/// async void, as the other buttons: the ribbon callback returns at the first await, so the
		/// UI thread stays free to run the workflow's continuations and the preview.
		/// </summary>
		private async void preview_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
		{
			// An exception escaping an async void handler would be raised on the UI context.
			// Catching it here logs it and shows it to the user instead.
			try
			{
				await PrintWithPreview(control);
			}
			catch (Exception ex)
			{
				Logging.Log.Error(ex, "Exception in preview_OnClick");
				MessageBox.Show("An error occurred while trying to preview print: " + ex.Message, "Outlook Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

        private async void firstPage_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            try
            {
                var log = Logging.Log;
                log.Info("firstPage_OnClick called");
                // 1 limits printing to the first page.
                await PrintPagesNoPreview(1, control);
                log.Info("Print task completed successfully");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Exception in firstPage_OnClick");
                MessageBox.Show("An error occurred while printing first page: " + ex.Message, "Outlook Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void allPages_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            try
            {
                var log = Logging.Log;
                log.Info("allPages_OnClick called");
                // -1 means no upper page limit; PrintPagesNoPreview turns it into int.MaxValue.
                await PrintPagesNoPreview(-1, control);
                log.Info("Print task completed successfully");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Exception in allPages_OnClick");
                MessageBox.Show("An error occurred while printing all pages: " + ex.Message, "Outlook Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task PrintPagesNoPreview(int pages, AddinExpress.MSO.IRibbonControl control)
        {
            try
            {
                var app = AdxAppAccessor.GetOutlookApp();
                // Capture Outlook window handle for parenting the Word print dialog
                var owner = OutlookWindowHelper.GetActiveOutlookOwner(app);
                // The range always starts at page 1, and a pages value of 0 or less becomes
                // int.MaxValue. So -1 prints pages 1 to int.MaxValue and 1 prints page 1 only.
                // False here and true in PrintWithPreview pick between the two workflow paths.
                await OutlookMailWordPdfWorkflow.PrintActiveMailWithWordPdfAsync(app, 1, pages > 0 ? pages : int.MaxValue, false, owner, control);
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Exception in PrintPagesNoPreview");
                // Rethrown after logging so the click handler can show the error, which means the
                // failure is logged twice.
                throw;
            }
        }

        private async Task PrintWithPreview(AddinExpress.MSO.IRibbonControl control)
        {
            try
            {
                // Makes the same workflow call as PrintPagesNoPreview, but fixed to pages 1 to 1
                // with the flag set to true.
                var app = AdxAppAccessor.GetOutlookApp();
                // Parent Word print dialog to Outlook window
                var owner = OutlookWindowHelper.GetActiveOutlookOwner(app);
                // Use Word path with preview
                await OutlookMailWordPdfWorkflow.PrintActiveMailWithWordPdfAsync(app, 1, 1, true, owner, control);
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Exception in PrintWithPreview");
                throw;
            }
        }

		#endregion
	}

	public static class AdxAppAccessor
	{
		/// <summary>
		/// Resolves through the module's OutlookApp and then its Application property. It yields
		/// null when the current module is not an AddinModule.
		/// </summary>
		public static Outlook.Application GetOutlookApp() => (ADXAddinModule.CurrentInstance as AddinModule)?.OutlookApp.Application;
	}
}
