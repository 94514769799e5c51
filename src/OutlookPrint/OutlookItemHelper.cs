using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookPrint
{
    public static class OutlookItemHelper
    {
        /// <summary>
        /// Gets the mail item from a context object (Inspector or Explorer).
        /// </summary>
        /// <param name="context">The context object (typically from command callback)</param>
        /// <param name="app">The Outlook application instance</param>
        /// <param name="allowFallback">Whether to fall back to active inspector/explorer if context doesn't provide a mail item</param>
        /// <returns>The MailItem, or null if not found</returns>
        public static Outlook.MailItem GetMailItemFromContext(object context, Outlook.Application app, bool allowFallback = false)
        {
            // Without an application there is nothing to fall back to, so null even if context
            // holds an item.
            if (app == null) return null;

            Outlook.MailItem mail = null;
            Outlook.Selection selection = null;

            Outlook.Explorer expl = null;

            try
            {
                // Check if it's an Inspector
                if (context is Outlook.Inspector inspector)
                {
                    mail = inspector.CurrentItem as Outlook.MailItem;
                    if (mail != null)
                    {
                        return mail;
                    }
                }
                // Check if it's an Explorer
                else if (context is Outlook.Explorer explorer)
                {
                    selection = explorer.Selection;
                    if (selection != null && selection.Count > 0)
                    {
                        // Outlook collections are 1-based; only the first selected item is used,
                        // and a non-mail item gives null.
                        mail = selection[1] as Outlook.MailItem;
                    }
                    if (mail != null)
                    {
                        return mail;
                    }
                }

                // Fallback: try active inspector or explorer
                if (allowFallback)
                {
                    // The active inspector wins over the explorer, matching the message window the
                    // user most likely sees.
                    var activeInspector = app.ActiveInspector();
                    if (activeInspector != null)
                    {
                        mail = activeInspector.CurrentItem as Outlook.MailItem;
                        if (mail != null)
                        {
                            return mail;
                        }
                        // Released only when not returned; once a mail is found, its inspector is
                        // left to the caller's lifetime.
                        OutlookMailWordPdfWorkflow.ReleaseCom(activeInspector);
                    }

                    expl = app.ActiveExplorer();
                    if (expl != null)
                    {
                        OutlookMailWordPdfWorkflow.ReleaseCom(selection);
                        selection = expl.Selection;
                        if (selection != null && selection.Count > 0)
                        {
                            mail = selection[1] as Outlook.MailItem;
                        }
                        if (mail != null)
                        {
                            return mail;
                        }
                    }
                }
            }
            finally
            {
                // The selection and explorer are released even on the return paths above; the
                // returned mail item itself is never released here and belongs to the caller.
                if (selection != null)
                {
                    OutlookMailWordPdfWorkflow.ReleaseCom(selection);
                }
                if (expl != null)
                {
                    OutlookMailWordPdfWorkflow.ReleaseCom(expl);
                }
            }

            return null;
        }
    }
}
