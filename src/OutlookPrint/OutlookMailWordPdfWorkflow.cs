/*
 * Turns the selected Outlook mail into a PDF and prints it, with an optional preview first.
 * PrintActiveMailWithWordPdfAsync drives the flow: it shows a progress form on its own thread and
 * calls GeneratePdfAsync, which saves the mail as an MHTML file and runs ExportMhtmlToPdfWorker on
 * a dedicated STA thread; then it shows the preview and prints the chosen page range. The worker
 * opens the MHTML in Word, applies margins, a watermark, picture scaling and a page-number footer
 * taken from registry settings, and exports a PDF next to the MHTML. One hidden Word instance is
 * kept in a static field, created under a lock and reused across calls. Temporary mail_* files are
 * deleted after use, and stale ones are swept by TryDelete.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Core;
using NLog;
using PdfiumViewer;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;
using System.Drawing.Printing;
using System.Linq;

namespace OutlookPrint
{
    /// <summary>
    /// All state is static, so the Word instance, the crash count and the stashed mail are shared
    /// by every caller and every thread.
    /// </summary>
    public static class OutlookMailWordPdfWorkflow
    {
        // Shared Word instance for reuse across multiple print operations
        private static Word.Application _word;
        /// <summary>
        /// Held only inside GetWordSafe while the cached instance is probed or created.
        /// </summary>
        private static readonly object _wordLock = new object();
        private static bool _wordInitialized = false;
        /// <summary>
        /// Counts crashes of the cached instance that GetWordSafe detects. Nothing shown resets it,
        /// so once it reaches MAX_CRASH_RETRIES every later detected crash makes GetWordSafe throw.
        /// </summary>
        private static int _wordCrashCount = 0;
        private const int MAX_CRASH_RETRIES = 3;

        //Mail item for form resizing 
        private static Outlook.MailItem _mail = null;
        /// <summary>
        /// Overwritten with the requested end page on each print call; starts at Int32.MaxValue.
        /// </summary>
        private static int _toPage = Int32.MaxValue;

        // NLog logger for this class
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Removes a temp file or directory and sweeps stale mail_* files from the same folder.
        /// Every exception is swallowed, so callers may pass null, an empty string or an already
        /// deleted path. For a file path the sweep covers its parent directory, and for a directory
        /// path it covers the directory itself. A path that no longer exists skips both steps.
        /// </summary>
        public static void TryDelete(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
    
                // Determine the directory for this temp file
                string workDir = null;
                if (File.Exists(path))
                    workDir = Path.GetDirectoryName(path);
                else if (Directory.Exists(path))
                    workDir = path;
    
                // Sweep any orphaned mail_* files older than 4 minutes from the same temp
                // directory. These are leftovers from crashed or killed Word instances.
                if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir))
                {
                    // Example: a mail_ file last written 5 minutes ago falls before the cutoff and
                    // is deleted, while one written 3 minutes ago is kept, so recent files, such
                    // as those of an export still running, are left alone.
                    DateTime cutoff = DateTime.UtcNow.AddMinutes(-4);
                    foreach (string file in Directory.EnumerateFiles(workDir))
                    {
                        string fileName = Path.GetFileName(file);
                        if (string.IsNullOrEmpty(fileName)) continue;
                        // Only names with the mail_ prefix produced by SaveMailToMhtmlUI and
                        // ExportMhtmlToPdfWorker are touched, compared case-insensitively; other
                        // files in the folder stay as they are.
                        if (!fileName.StartsWith("mail_", StringComparison.OrdinalIgnoreCase)) continue;
                        DateTime lastWriteUtc;
                        // A file that vanishes or cannot be read between enumeration and this call
                        // is skipped instead of aborting the whole sweep.
                        try { lastWriteUtc = File.GetLastWriteTimeUtc(file); }
                        catch { continue; }
                        if (lastWriteUtc < cutoff)
                        {
                            try { File.Delete(file); }
                            catch { /* ignore — it's a best-effort sweep */ }
                        }
                    }
                }
    
                // The requested path is deleted after the sweep; a directory is removed
                // recursively with its contents.
                if (File.Exists(path))
                    File.Delete(path);
                else if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
                // Ignore deletion errors
            }
        }
        /// <summary>
        /// Decrements the runtime callable wrapper's reference count for a COM object. Null is
        /// ignored and any failure, such as passing a non-COM object, is swallowed.
        /// </summary>
        public static void ReleaseCom(object o)
        {
            if (o != null)
            {
                try { Marshal.ReleaseComObject(o); } catch { }
            }
        }

        /// <summary>
        /// Returns the shared hidden Word instance, creating it on first use or after the cached
        /// one stops answering. Reading Visible serves as a liveness probe: a COMException means
        /// Word is gone, so the dead instance is quit, released and dropped, and a new one is
        /// created. If that crash raises the count to MAX_CRASH_RETRIES or beyond,
        /// InvalidOperationException is thrown instead. Any other exception from the probe or from
        /// creation is logged and rethrown.
        /// </summary>
        private static Word.Application GetWordSafe()
        {
            lock (_wordLock)
            {
                try
                {
                    if (_word != null)
                    {
                        try
                        {
                            // Test if Word instance is still responsive
                            var visible = _word.Visible;
                            return _word;
                        }
                        catch (COMException)
                        {
                            log.Warn("Word instance became unresponsive, recreating...");
                            // Instance crashed, clean up and create new one
                            try { _word.Quit(false); } catch { }
                            try { Marshal.ReleaseComObject(_word); } catch { }
                            _word = null;
                            _wordCrashCount++;

                            // If we've crashed too many times, give up on caching
                            if (_wordCrashCount >= MAX_CRASH_RETRIES)
                            {
                                log.Error($"Word crashed {_wordCrashCount} times, switching to per-call mode");
                                throw new InvalidOperationException("Word instance is unstable");
                            }
                        }
                    }

                    // Reached on first use or after a crash was cleaned up above. Alerts are
                    // turned off so dialogs cannot block the hidden instance.
                    if (_word == null)
                    {
                        log.Info("Creating new Word.Application instance");
                        _word = new Word.Application
                        {
                            Visible = false,
                            DisplayAlerts = Word.WdAlertLevel.wdAlertsNone
                        };
                        _wordInitialized = true;
                        log.Info("Word.Application instance created successfully");
                    }

                    return _word;
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to create Word instance");
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates the shared Word instance on a thread-pool thread and leaves it in _word for
        /// later exports. Failures are only logged, so the returned task completes without
        /// faulting.
        /// </summary>
        public static Task PreWarmWordAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    log.Info("Pre-warming Word instance...");
                    GetWordSafe(); // This will create and initialize the Word instance
                    log.Info("Word instance pre-warmed successfully");
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to pre-warm Word instance");
                }
            });
        }

        /// <summary>
        /// Quits the shared instance without saving and releases it even if Quit throws; the next
        /// GetWordSafe call then creates a new one.
        /// </summary>
        public static void DisposeWord()
        {
            try { _word?.Quit(false); } catch { }
            finally
            {
                if (_word != null)
                    ReleaseCom(_word);
                _word = null;
            }
        }

        // Saves the mail as MHTML through the Outlook object model
        public static string SaveMailToMhtmlUI(Outlook.MailItem mail)
        {
            // Created on demand under the user's temp folder; the worker later writes the PDF into
            // this same folder.
            string tempDir = Path.Combine(Path.GetTempPath(), "OutlookPrint");
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            // The N format gives 32 hex digits without hyphens, so each call gets a unique name.
            // The mail_ prefix lets TryDelete's sweep find leftovers.
            string tempMhtml = Path.Combine(tempDir, string.Format("mail_{0:N}.mht", Guid.NewGuid()));
            // OlSaveAsType.olMHTML == 10
            mail.SaveAs(tempMhtml, Outlook.OlSaveAsType.olMHTML);
            return tempMhtml;
        }


        /// <summary>
        /// Sets 1.2 cm margins on the document and then on each section, because every section
        /// carries its own page setup. CentimetersToPoints converts at 72/2.54 points per
        /// centimetre, so 1.2 cm is about 34 points. Errors are logged and swallowed, leaving
        /// whatever margins were already applied, so the export continues.
        /// </summary>
        private static void SetupMargins(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Application word)
        {
            log.Info("SetupMargins() called");
            try
            {
                float marginCm = 1.2f;
                float pointsMargin = word.CentimetersToPoints(marginCm);

                // Set margins (1.2cm) on all sections
                doc.PageSetup.TopMargin = pointsMargin;
                doc.PageSetup.BottomMargin = pointsMargin;
                doc.PageSetup.LeftMargin = pointsMargin;
                doc.PageSetup.RightMargin = pointsMargin;

                foreach (Word.Section s in doc.Sections)
                {
                    Word.PageSetup ps = s.PageSetup;
                    ps.TopMargin = pointsMargin;
                    ps.BottomMargin = pointsMargin;
                    ps.LeftMargin = pointsMargin;
                    ps.RightMargin = pointsMargin;
                }
            }
            catch (Exception ex)
            {
                log.Error("SetupMargins failed: ", ex);
            }
        }


        // Scale pictures to the same height and width factor so they keep their aspect ratio
        private static void FixMhtImageAspectRatios(Word.Document doc)
        {
            log.Info("FixMhtImageAspectRatios() called");
            // Only inline pictures and linked pictures are handled; other inline shape types are
            // skipped, and floating shapes are not part of InlineShapes.
            foreach (Word.InlineShape shape in doc.InlineShapes)
            {
                if (shape.Type == Word.WdInlineShapeType.wdInlineShapePicture ||
                    shape.Type == Word.WdInlineShapeType.wdInlineShapeLinkedPicture)
                {
                    // If reading the scale fails, both values stay 0, so the equal branch below
                    // only locks the aspect ratio.
                    float h = 0f, w = 0f;
                    try { h = shape.ScaleHeight; w = shape.ScaleWidth; } catch { }
                    // Only fix if not square
                    try
                    {
                        // ScaleHeight and ScaleWidth are percentages of the picture's original
                        // size. Example: height 100 and width 60 both become 60, so the picture is
                        // drawn at 60% in both directions with its original proportions. Taking
                        // the smaller factor never makes the picture larger than before in either
                        // direction.
                        if (h != w)
                        {
                            // Take the smaller value (height or width) for both dimensions
                            float square = (w < h) ? w : h;
                            shape.ScaleHeight = square;
                            shape.ScaleWidth = square;
                            // Keep aspect lock so no further scaling later
                            shape.LockAspectRatio = MsoTriState.msoTrue;
                        }
                        else
                        {
                            shape.LockAspectRatio = MsoTriState.msoTrue;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs on the STA thread started by GeneratePdfAsync and returns the path of a new PDF
        /// beside the MHTML, which the caller then owns. The document is opened read-only, so every
        /// change below lives only in memory. The finally block closes the document without saving,
        /// and it quits Word only if a temporary instance was created here, so the shared instance
        /// survives for the next call.
        /// </summary>
        private static string ExportMhtmlToPdfWorker (string tempMhtml, int toPage)
        {
            log.Info("ExportMhtmlToPdfWorker called.");
            Word.Application word = null;
            Word.Document doc = null;
            // Read in the finally block to decide whether Word is quit; the shared instance must
            // stay alive for later calls.
            bool wordFromCache = false; // Track if we're using the shared instance

            try
            {
                // Try to use shared Word instance first
                try
                {
                    word = GetWordSafe();
                    wordFromCache = true;
                    log.Info("Using shared Word instance");
                }
                catch (Exception ex)
                {
                    // When GetWordSafe throws, for example after repeated crashes, a private
                    // instance serves this one export and is quit in the finally block.
                    log.Warn(ex, "Shared Word instance unavailable, creating temporary instance");
                    // Fall back to creating a new instance
                    word = new Word.Application
                    {
                        Visible = false,
                        DisplayAlerts = Word.WdAlertLevel.wdAlertsNone
                    };
                    wordFromCache = false;
                }

                object fileName = tempMhtml;
                doc = word.Documents.Open(ref fileName,
                    ReadOnly: true,
                    Visible: false);

                WordHeaderCleaner.CleanOutlookHeaderFields(doc);
                SetupMargins(doc, word);
                object missing = Type.Missing;
                // Read once here; the footer block below compares it against exact strings.
                string pageFormat = Reg.GetPageNumberFormat();

                // Insert watermark (if text present)
                string sWatermark = Reg.GetString("WatermarkText", "");
                // An empty WatermarkText skips the watermark entirely. Each numeric setting
                // defaults to 1, and the two flags are on only when stored as exactly Y.
                if (sWatermark != "")
                {
                    Int32 watermarkOpacity = Reg.GetInt("WatermarkOpacity", 1);
                    Int32 watermarkOrientation = Reg.GetInt("WatermarkOrientation", 1);
                    Int32 watermarkFontSize = Reg.GetInt("WatermarkFontsize", 1);
                    Int32 watermarkOffsetY = Reg.GetInt("WatermarkOffsetY", 1);
                    Int32 watermarkOffsetX = Reg.GetInt("WatermarkOffsetX", 1);
                    bool watermarkOnFirstPage = (Reg.GetString("WatermarkFirstpageOnly", "") == "Y");
                    bool watermarkCenterOnPage = (Reg.GetString("WatermarkCenterOnPage", "") == "Y");
                    Watermark.InsertWatermark(doc, sWatermark,
                        watermarkOpacity, watermarkOrientation, watermarkFontSize, watermarkOffsetY, watermarkOffsetX,
                        watermarkOnFirstPage, watermarkCenterOnPage);
                }

                // MHTML inline image fix
                try
                {
                    // Wrapped separately so that an error while walking the pictures does not stop
                    // the export.
                    FixMhtImageAspectRatios(doc);
                }
                catch
                {
                }

                // Add the page number footer unless the format is "none".
                // (Footers apply per-section, so the footer is applied to each section.)
                if (pageFormat != "none")
                {
                    foreach (Word.Section section in doc.Sections)
                    {
                        // Replace any footer copied from the mail with the page number footer.
                        section.PageSetup.DifferentFirstPageHeaderFooter = 0;
                        // Turning off a different first page makes the primary footer show on page
                        // 1 as well. Unlinking from the previous section keeps the clearing below
                        // from changing earlier sections.
                        var footer = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        footer.LinkToPrevious = false;
                        var footerRange = footer.Range;
                        // The footer is emptied and centred first; a format value other than the
                        // three handled below leaves it empty.
                        footerRange.Text = string.Empty;
                        footerRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;

                        // After each insert the footer's range is fetched again and collapsed to
                        // its end, so the next text or field lands after what is already there
                        // instead of replacing it. Example: on page 3 of 7 this footer reads Page
                        // 3 / 7.
                        if (pageFormat == "Page 2 of 10")
                        {
                            // "Page " + PAGE + " / " + NUMPAGES
                            footerRange.InsertAfter("Page ");
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.Fields.Add(footerRange, Word.WdFieldType.wdFieldPage, ref missing, true);
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.InsertAfter(" / ");
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.Fields.Add(footerRange, Word.WdFieldType.wdFieldNumPages, ref missing, true);
                        }

                        // Yields a leading space and then the page number, so page 3 shows a space
                        // followed by 3.
                        if (pageFormat == "2")
                        {
                            footerRange.InsertAfter(" ");
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.Fields.Add(footerRange, Word.WdFieldType.wdFieldPage, ref missing, true);
                        }

                        // Same pattern with a slash and no spaces around it, so page 3 of 7 shows
                        // 3/7 after the leading space.
                        if (pageFormat == "2/10")
                        {
                            footerRange.InsertAfter(" ");
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.Fields.Add(footerRange, Word.WdFieldType.wdFieldPage, ref missing, true);
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.InsertAfter("/");
                            footerRange = footer.Range;
                            footerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            footerRange.Fields.Add(footerRange, Word.WdFieldType.wdFieldNumPages, ref missing, true);
                        }

                    }
                }
                doc.Fields.Update(); // refresh page count for footer and watermark

                // Save as PDF (direct write, no print dialog)
                log.Info("Writing PDF via Word ExportAsFixedFormat...");
                // Uses a fresh mail_ name in the MHTML's folder, so GeneratePdfAsync can delete
                // the MHTML while this PDF stays for preview and printing.
                string tempPdf = Path.Combine(Path.GetDirectoryName(tempMhtml),
                                              string.Format("mail_{0:N}.pdf", Guid.NewGuid()));
                doc.ExportAsFixedFormat(
                    OutputFileName: tempPdf,
                    ExportFormat: Word.WdExportFormat.wdExportFormatPDF,
                    OpenAfterExport: false,
                    OptimizeFor: Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Range: Word.WdExportRange.wdExportAllDocument,
                    From: 1,
                    To: toPage,
                    Item: Word.WdExportItem.wdExportDocumentContent,
                    IncludeDocProps: true,
                    KeepIRM: true,
                    CreateBookmarks: Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    DocStructureTags: true,
                    BitmapMissingFonts: true,
                    UseISO19005_1: false,
                    missing);
                log.Info("PDF written to " + tempPdf);
                return tempPdf;
            }
            finally
            {
                // Always close the document
                try
                {
                    // Closed with saveChanges false before the COM reference is released, so the
                    // MHTML on disk is not written.
                    if (doc != null)
                    {
                        object saveChanges = false;
                        object missing = Type.Missing;
                        doc.Close(ref saveChanges, ref missing, ref missing);
                    }
                }
                catch { /* ignore cleanup errors */ }

                if (doc != null)
                {
                    ReleaseCom(doc);
                    doc = null;
                }

                // Only quit Word if we created a temporary instance (not the shared one)
                if (!wordFromCache)
                {
                    try
                    {
                        if (word != null)
                        {
                            object saveChanges = false;
                            object missing = Type.Missing;
                            word.Quit(ref saveChanges, ref missing, ref missing);
                        }
                    }
                    catch { /* ignore cleanup errors */ }

                    // Only the temporary instance is released here. Releasing the shared one would
                    // leave the wrapper held in _word unusable for later calls.
                    if (word != null)
                    {
                        ReleaseCom(word);
                        word = null;
                    }
                }
                else
                {
                    // For shared instance, just release the reference (but don't quit)
                    word = null;
                }
            }
        }


        /// <summary>
        /// Saves the mail to MHTML on the calling thread, runs the Word export on a new STA
        /// background thread, and returns the PDF path through a TaskCompletionSource. toPage is
        /// passed to the worker unchanged. The MHTML is deleted in the finally block whether the
        /// export succeeds, fails or is cancelled.
        /// </summary>
        public static async Task<string> GeneratePdfAsync(Outlook.MailItem mail, int toPage, CancellationToken cancellationToken)
        {
            log.Info("GeneratePdfAsync called.");

            // Save email as MHTML for Word
            string tempMhtml = SaveMailToMhtmlUI(mail);

            try
            {
                // Run the Word export on an STA thread
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                // A dedicated thread is used because Word automation and the OLE message filter
                // need a single-threaded apartment, which thread-pool threads do not provide.
                Thread staThread = new Thread(() =>
                {
                    try
                    {
                        // Register message filter so Word doesn't treat long Outlook/COM work as "busy".
                        try { OleMessageFilter.Register(); } catch { /* ignore */ }
                        var pdf = ExportMhtmlToPdfWorker(tempMhtml, toPage);
                        // The TaskCompletionSource was created with
                        // RunContinuationsAsynchronously, so setting the result does not run the
                        // awaiting caller's continuation inline on this STA thread. TrySet is used
                        // because cancellation may already have completed the task.
                        tcs.TrySetResult(pdf);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                    finally
                    {
                        // The filter is registered per thread, so it is revoked on this same
                        // thread before the thread exits.
                        try { OleMessageFilter.Revoke(); } catch { /* ignore */ }
                    }
                });

                staThread.SetApartmentState(ApartmentState.STA);
                // Made a background thread, so a Word call still running after cancellation does
                // not keep the process alive.
                staThread.IsBackground = true;
                staThread.Start();

                // Cancellation only completes the task as cancelled, which makes the await below
                // throw OperationCanceledException. The STA thread keeps running, and its later
                // TrySetResult returns false, so that PDF path is returned to no one. A later
                // TryDelete call on the same folder removes the file once it is more than four
                // minutes old.
                using (cancellationToken.Register(() =>
                {
                    // Force the task to cancel
                    tcs.TrySetCanceled(cancellationToken);
                }))
                {
                    return await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // Always delete the temp MHTML file
                try
                {
                    if (File.Exists(tempMhtml))
                        File.Delete(tempMhtml);
                }
                catch { /* ignore */ }
            }
        }


        /// <summary>
        /// Finds the mail for the ribbon context and builds the whole mail as a PDF under a
        /// registry timeout while a progress form is shown. It then optionally shows the preview
        /// and prints pages fromPage to toPage on the chosen printer. Errors and timeouts are
        /// reported in message boxes rather than thrown. The finally block releases the mail and
        /// deletes this call's PDF. A redraw requested from the preview restarts the whole method
        /// recursively.
        /// </summary>
        public static async Task PrintActiveMailWithWordPdfAsync(
            Outlook.Application app,
            int fromPage,
            int toPage,
            bool preview = true,
            IWin32Window owner = null,
            IRibbonControl control = null)
        {
            log.Info("PrintActiveMailWithWordPdfAsync called.");

            Outlook.MailItem mail = null;
            string tempPdf = null;
            string targetPrinterName = Reg.GetCurrentPrinter();
            ProgressForm progressForm = null;

            // With no stored printer, a new PrinterSettings starts out on the system default
            // printer, and that name is saved for next time.
            if (string.IsNullOrEmpty(targetPrinterName))
            {
                targetPrinterName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                Reg.SetCurrentPrinter(targetPrinterName);

            }
            log.Info("Target printer set to " + targetPrinterName);

            Thread progressThread = null;

            try
            {
                mail = OutlookItemHelper.GetMailItemFromContext(control?.Context, app, false);

                if (mail == null)
                {
                    log.Error("No mail item found for this window/selection.");
                    MessageBox.Show("No mail item found for this window/selection.");
                    return;
                }

                // Stash items so PDF Viwer can resize and redraw progress bar.
                _mail = mail;
                _toPage = toPage;

                // Show progress form on separate thread
                // NOTE: Not allowed to load MsWord or Outlook APIs from this thread!
                // NOTE: Do not use GetMailItemFromContext or saveMailtoTheFilePath from
                // Progress Form!
                log.Info("Starting Progress thread");
                // Set from the form's Load handler on the progress thread, so this thread knows
                // progressForm exists and has a window handle before it uses Invoke.
                var progressReady = new ManualResetEventSlim(false);

                // The form runs its own message loop through Application.Run on a separate STA
                // thread, so it keeps painting while this thread awaits the export.
                progressThread = new Thread(() =>
                {
                    progressForm = new ProgressForm("Processing email...", "Outlook Print Processing Email",
                        printButtonEnabled: !preview);
                    progressForm.Load += (s, e) => progressReady.Set();
                    System.Windows.Forms.Application.Run(progressForm);
                });
                progressThread.SetApartmentState(ApartmentState.STA);
                progressThread.IsBackground = true;
                progressThread.Start();

                // Wait for form to be ready before continuing
                progressReady.Wait(500);  // short timeout, just in case

                // The wait above gives up after 500 ms, so progressForm may still be null here,
                // and the null checks below allow for that. The timeout is in seconds; when it
                // expires the token cancels GeneratePdfAsync, and the catch below reports it.
                int timeoutSeconds = Reg.GetPDFGenTimeout();
                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                    try
                    {
                        // Update status text after creating the form
                        if (progressForm != null)
                        {
                            progressForm.StatusText = "Processing email ...";
                        }

                        log.Info("Generating PDF from MailItem...");
                        // int.MaxValue is passed instead of toPage, so the PDF always holds the
                        // whole mail and the page range is applied only when printing.
                        tempPdf = await GeneratePdfAsync(mail, int.MaxValue, cts.Token);
                        
                        // Update to "Successful" before closing
                        if (progressForm != null)
                        {
                            progressForm.StatusText = "Successful";
                        }
                        
                        // Small delay to show "Successful" state
                        await Task.Delay(300);
                    }
                    catch (OperationCanceledException)
                    {
                        // A timeout shows a warning and returns. The finally blocks still close
                        // the progress form, release the mail and call TryDelete with a null path,
                        // which returns at once.
                        log.Warn($"PDF generation timed out after {timeoutSeconds} seconds.");
                        MessageBox.Show(owner, 
                            $"PDF generation timed out after {timeoutSeconds} seconds.\n\n" +
                            $"The email may be too large or contain complex content.\n" +
                            $"Try adjusting the timeout in Settings.", 
                            "Timeout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    catch (Exception ex)
                    {
                        log.Error("PDF generation failed with " + ex.Message + ".");
                        System.Windows.Forms.MessageBox.Show(owner, "PDF generation failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    finally
                    {
                        // Close progress form
                        if (progressForm != null && !progressForm.IsDisposed)
                        {
                            // Close runs on the form's own thread through Invoke, which ends
                            // Application.Run there; the Join then waits at most 500 ms for that
                            // thread to finish.
                            progressForm.Invoke(new Action(() =>
                            {
                                try 
                                {
                                    progressForm.CloseProgress();
                                    progressForm.Close();
                                }
                                catch { }
                            }));
                        }

                        // Give GUI thread a chance to close
                        progressThread?.Join(500);
                    }
                }

                // Without preview, the print goes ahead with the caller's page range and printer.
                bool cancelPrint = false;

                if (preview)
                {
                    log.Info("Showing print preview dialog.");

                    using (var frm = new OutlookPrint.PdfPreviewForm(tempPdf, "Outlook Print Preview"))
                    {
                        // ShowDialog blocks until the preview closes, and its flags then set the
                        // range. Example: PrintFirstPage with PagesToPrint 2 prints pages 1 to 2,
                        // PrintAllPages prints from 1 to int.MaxValue, and any other outcome
                        // cancels.
                        frm.ShowDialog(owner);

                        // Callback for "Print First Page Only"
                        if (frm.PrintFirstPage)
                        {
                            fromPage = 1;
                            toPage = frm.PagesToPrint;
                        }
                        else if (frm.PrintAllPages)
                        {
                            fromPage = 1;
                            toPage = int.MaxValue;
                        }
                        else
                        {
                            cancelPrint = true;
                        }

                        // The printer chosen in the preview replaces the stored or default one for
                        // this print.
                        targetPrinterName = frm.CurrentPrinter;

                        // Regenerate when the preview asks for a redraw
                        if (frm.Redraw)
                        {
                            // Reload mail and re-generate PDF (do NOT reload the add-in!)
                            await PrintActiveMailWithWordPdfAsync(app, fromPage, toPage, preview, owner, control);
                            // The nested call fetches the mail again and builds a new PDF with the
                            // range just chosen. When it finishes, this call's finally releases
                            // its own mail and deletes its own PDF.
                            return;
                        }
                    }
                }

                if (!cancelPrint)
                {
                    log.Info("Sending PDF to printer.");
                    // PrintPdf runs on a thread-pool thread so this thread is not blocked. Because
                    // of ConfigureAwait(false), the rest of the method, including the finally
                    // block, may continue on that pool thread.
                    await Task.Run(() => PdfPageRangePrinter.PrintPdf(tempPdf, targetPrinterName, fromPage, toPage, false, owner)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                log.Error("Print operation failed with " + ex.Message + ".");
                MessageBox.Show(owner, "Print operation failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Properly close and dispose the progress form
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    try
                    {
                        // Invoke marshals the close to the progress thread. If that thread has
                        // already ended or its handle is gone, the resulting exception is
                        // swallowed.
                        progressForm.Invoke(new Action(() =>
                        {
                            progressForm.Close();
                        }));
                    }
                    catch { /* ignore errors during cleanup */ }
                }

                // The mail is released here once, however the method exits. TryDelete then removes
                // this call's PDF and sweeps stale mail_ files from the temp folder.
                if (mail != null)
                    ReleaseCom(mail);
                TryDelete(tempPdf);
            }
        }

    }
}
