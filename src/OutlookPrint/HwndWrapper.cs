using System;
using System.Windows.Forms;

namespace OutlookPrint
{
    /// <summary>
    /// Minimal IWin32Window wrapper so we can parent WinForms dialogs to another process HWND.
    /// </summary>
    public sealed class HwndWrapper : IWin32Window
    {
        /// <summary>
        /// The handle is stored as given and is not checked or owned.
        /// </summary>
        public HwndWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
