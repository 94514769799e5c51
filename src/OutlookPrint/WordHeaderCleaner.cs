/*
 * Removes email header lines from a Word document. The set of labels to remove always holds the
 * message-id and flag labels, and gets to, from, cc, importance, sent, subject or attachments
 * added when the matching registry setting reads false. CleanOutlookHeaderFields is the only
 * public entry point. With screen updating off, it deletes matching rows from the first tables,
 * then matching paragraphs before the first blank line, then flag lines over a wider range, and
 * finally trims blank paragraphs at the top. Lines are matched on the lowercased text before the
 * first colon, with a few aliases folded together.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;

namespace OutlookPrint
{
    public static class WordHeaderCleaner
    {
        /// <summary>
        /// A null document returns after logging and changes nothing.
        /// </summary>
        public static void CleanOutlookHeaderFields(Document doc)
        {
            log.Info("CleanOutlookHeaderFields() called");
            if (doc == null)
            {
                return;
            }
            Application app = doc.Application;
            // The previous value is kept so the finally block restores whatever was set before,
            // even if a step throws.
            bool prevScreenUpdating = app.ScreenUpdating;
            app.ScreenUpdating = false;
            try
            {
                HashSet<string> labelsToRemove =
                    new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        "message-id",
                        "follow up flag",
                        "flag status"
                    };
                // Because HeaderLabelFrom maps "date" to "sent", turning ShowSent off removes both
                // Sent: and Date: lines.
                if (!Reg.GetBool("ShowTo", true))
                {
                    labelsToRemove.Add("to");
                }
                if (!Reg.GetBool("ShowFrom", true))
                {
                    labelsToRemove.Add("from");
                }
                if (!Reg.GetBool("ShowCc", true))
                {
                    labelsToRemove.Add("cc");
                }
                if (!Reg.GetBool("ShowImp", true))
                {
                    labelsToRemove.Add("importance");
                }
                if (!Reg.GetBool("ShowSent", true))
                {
                    labelsToRemove.Add("sent");
                }
                if (!Reg.GetBool("ShowSubject", true))
                {
                    labelsToRemove.Add("subject");
                }
                if (!Reg.GetBool("ShowAttachments", true))
                {
                    labelsToRemove.Add("attachments");
                }
                // The steps run in this order: table rows first, then paragraphs, then the flag
                // pass. The paragraph step works out its header region only after the table step,
                // so that region reflects the document after tables were changed.
                RemoveHeaderTableRows(doc, labelsToRemove);
                RemoveHeaderParagraphLines(doc, labelsToRemove);
                RemoveFlagFields(doc);

                TrimLeadingBlankParas(doc);
            }
            finally
            {
                app.ScreenUpdating = prevScreenUpdating;
            }
        }

        private static void RemoveHeaderTableRows(Document doc, HashSet<string> labels)
        {
            // Later tables are left alone even when they contain matching rows.
            int maxTablesToInspect = 3;
            int tableCount = Math.Min(doc.Tables.Count, maxTablesToInspect);
            
            // Walks backwards so deleting an emptied table does not shift the tables not yet
            // visited.
            for (int ti = tableCount; ti >= 1; ti--)
            {
                Table? tbl = null;
                try
                {
                    tbl = doc.Tables[ti];
                }
                catch
                {
                    continue;
                }
                // Rows are deleted bottom-up so the indexes of rows not yet visited stay valid.
                // The first-column cell "Subject:\r\a" gives the label "subject".
                for (int r = tbl.Rows.Count; r >= 1; r--)
                {
                    string label = HeaderLabelFrom(CellPlainText(tbl.Cell(r, 1).Range.Text));
                    if (labels.Contains(label))
                    {
                        tbl.Rows[r].Delete();
                    }
                }
                // A table whose whole range text is exactly "\r\a" is treated as emptied and
                // deleted.
                string tr = tbl.Range.Text ?? string.Empty;
                if (tr == "\r\a")
                {
                    tbl.Delete();
                    continue;
                }
            }
        }

        private static void RemoveHeaderParagraphLines(Document doc, HashSet<string> labels)
        {
            // Only paragraphs from the document start to the end of the first blank paragraph are
            // examined, walked backwards so deletions don't shift the indexes still to visit.
            int bodyStart = DetectBodyStart(doc);
            object rStart = 0;
            object rEnd = bodyStart;
            Range hdr = doc.Range(ref rStart, ref rEnd);
            for (int i = hdr.Paragraphs.Count; i >= 1; i--)
            {
                Paragraph? p = null;
                try
                {
                    p = hdr.Paragraphs[i];
                }
                catch
                {
                    continue;
                }
                // The paragraph "Sent:\tMonday\r" becomes "Sent:\tMonday" and then the key "sent".
                string t = CleanText(p.Range.Text);
                string key = HeaderLabelFrom(t);
                
                if (labels.Contains(key))
                {
                    p.Range.Delete();
                }
            }
        }

        private static void RemoveFlagFields(Document doc)
        {
            // Flag lines are removed from anywhere in the first 100 paragraphs, not just the
            // header region found by DetectBodyStart.
            HashSet<string> flagLabels =
                new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                {
                    "follow up flag",
                    "flag status"
                };
            
            for (int i = Math.Min(doc.Paragraphs.Count, 100); i >= 1; i--)
            {
                Paragraph? p = null;
                try
                {
                    p = doc.Paragraphs[i];
                }
                catch
                {
                    continue;
                }
                string t = CleanText(p.Range.Text);
                string key = HeaderLabelFrom(t);
                
                if (flagLabels.Contains(key))
                {
                    log.Info("Removing flag field: " + key);
                    p.Range.Delete();
                }
            }
            
            int tableCount = Math.Min(doc.Tables.Count, 5);
            // Tables are walked forward here because this pass deletes rows but never whole
            // tables, so table indexes do not shift.
            for (int ti = 1; ti <= tableCount; ti++)
            {
                Table? tbl = null;
                try
                {
                    tbl = doc.Tables[ti];
                }
                catch
                {
                    continue;
                }
                for (int r = tbl.Rows.Count; r >= 1; r--)
                {
                    // A row that throws, for example from Cell(r, 1), is skipped so the remaining
                    // rows are still checked.
                    try
                    {
                        string label = HeaderLabelFrom(CellPlainText(tbl.Cell(r, 1).Range.Text));
                        if (flagLabels.Contains(label))
                        {
                            log.Info("Removing flag field from table: " + label);
                            tbl.Rows[r].Delete();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the end position of the first paragraph, among the first 60, that is empty or
        /// whitespace once \r is removed. For "From: A", "To: B", "" it returns the end of the
        /// third paragraph. If none is found it returns 5000 or the document end, whichever is
        /// smaller.
        /// </summary>
        private static int DetectBodyStart(Document doc)
        {
            int scanAheadLimit = 60;
            int limit = Math.Min(doc.Paragraphs.Count, scanAheadLimit);
            
            for (int i = 1; i <= limit; i++)
            {
                string after = (doc.Paragraphs[i].Range.Text ?? string.Empty).Replace("\r", string.Empty);
                
                if (string.IsNullOrWhiteSpace(after))
                {
                    return doc.Paragraphs[i].Range.End;
                }
            }
            return Math.Min(5000, doc.Content.End);
        }

        /// <summary>
        /// Deletes whitespace-only paragraphs from the top until one with text appears. The guard
        /// caps this at 20 passes, so a paragraph that stays in place after Delete cannot loop
        /// forever.
        /// </summary>
        private static void TrimLeadingBlankParas(Document doc)
        {
            for (int guard = 0; guard < 20; guard++)
            {
                if (doc.Paragraphs.Count == 0)
                { break; }

                string after = (doc.Paragraphs[1].Range.Text ?? string.Empty).Replace("\r", string.Empty);
                
                if (string.IsNullOrWhiteSpace(after))
                {
                    doc.Paragraphs[1].Range.Delete();
                    continue;
                }
                break;
            }
        }

        #region Text normalization

        /// <summary>
        /// A null string yields an empty string. Non-breaking spaces become ordinary spaces before
        /// trimming.
        /// </summary>
        private static string CleanText(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }
            return s.Replace("\r", string.Empty).Replace("\u00A0", " ").Trim();
        }

        /// <summary>
        /// Cell text also carries the bell character as an end-of-cell marker, which is removed
        /// along with \r.
        /// </summary>
        private static string CellPlainText(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }
            return s
                .Replace("\r", string.Empty)
                .Replace("\a", string.Empty)
                .Replace("\u00A0", " ")
                .Trim();
        }

        /// <summary>
        /// "Message ID:\t&lt;x&gt;" gives "message id" and then "message-id". A line without a
        /// colon is used whole, so a line reading only "To" also yields "to".
        /// </summary>
        private static string HeaderLabelFrom(string s)
        {
            string x = s ?? string.Empty;
            x = x.Replace("\t", " ");
            x = x.Replace("\u00A0", " ");
            x = x.Trim();
            
            int colon = x.IndexOf(':');
            if (colon >= 0)
            {
                x = x.Substring(0, colon);
            }
            
            x = x.Trim();
            x = x.ToLowerInvariant();
            
            if (x == "date")
            {
                x = "sent";
            }
            if (x == "message id")
            {
                x = "message-id";
            }
            if (x == "in reply to")
            {
                x = "in-reply-to";
            }
            return x;
        }
        #endregion Text normalization

#pragma warning disable CA2211
        /// <summary>
        /// The static logger used for the progress messages.
        /// </summary>
        private static readonly NLog.Logger log = OutlookPrint.Logging.Log;
    }
}
