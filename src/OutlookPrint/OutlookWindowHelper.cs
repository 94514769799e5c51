using System;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;

namespace OutlookPrint
{
    /// <summary>
    /// Helper to obtain the main Outlook window (inspector/explorer) as an IWin32Window
    /// using COM GetWindow (IOleWindow) so we can parent Word dialogs to Outlook.
    /// </summary>
    public static class OutlookWindowHelper
    {
        [ComImport]
        [Guid("00000114-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow
        {
            void GetWindow(out IntPtr phwnd);
            void ContextSensitiveHelp(bool fEnterMode);
        }

        /// <summary>
        /// Get an IWin32Window wrapper for the currently active Outlook inspector/explorer.
        /// Calls GetWindow once and then releases the COM object.
        /// </summary>
        public static IWin32Window GetActiveOutlookOwner(Outlook.Application app)
        {
            if (app == null) return null;

            IntPtr hwnd = IntPtr.Zero;
            object comWindow = null;

            try
            {
                // Prefer inspector (message windows), fallback to explorer
                var inspector = app.ActiveInspector();
                // An open message window takes priority over the main window.
                if (inspector != null)
                {
                    comWindow = inspector;
                }
                else
                {
                    var explorer = app.ActiveExplorer();
                    if (explorer != null)
                    {
                        comWindow = explorer;
                    }
                }

                if (comWindow != null)
                {
                    // Cast to IOleWindow (both Inspector and Explorer objects should implement this)
                    if (comWindow is IOleWindow oleWindow)
                    {
                        oleWindow.GetWindow(out hwnd);
                        if (hwnd != IntPtr.Zero)
                        {
                            // The handle stays valid after the COM object is released below, since
                            // only the reference is let go, not the window.
                            return new HwndWrapper(hwnd);
                        }
                    }
                }
            }
            finally
            {
                if (comWindow != null)
                {
                    OutlookMailWordPdfWorkflow.ReleaseCom(comWindow);
                }
            }

            return null;
        }
    }
}
