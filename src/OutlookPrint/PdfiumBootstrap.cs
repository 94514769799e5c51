using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OutlookPrint
{
    /// <summary>
    /// Makes the native pdfium beside the add-in loadable inside Outlook's process, which does not
    /// search the add-in's folder.
    /// </summary>
    public static class PdfiumBootstrap
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// On Windows loads pdfium.dll from the x86, x64 or arm64 folder beside the assembly; under
        /// Mono the dllmap of the PdfiumViewer assembly finds it.
        /// </summary>
        public static void Initialize()
        {
            string dir = Path.GetDirectoryName(typeof(PdfiumBootstrap).Assembly.Location);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Logging.Log.Info("Pdfium is loaded through the dllmap beside " + dir);
                return;
            }
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86"
                : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            string path = Path.Combine(dir, arch, "pdfium.dll");
            if (LoadLibrary(path) == IntPtr.Zero)
                Logging.Log.Error("Could not load " + path + " (error " + Marshal.GetLastWin32Error() + ")");
            else
                Logging.Log.Info("Pdfium loaded from " + path);
        }
    }
}
