using System;
using Microsoft.Win32;

namespace OutlookPrint
{
    /// <summary>
    /// Settings kept as values under HKEY_CURRENT_USER\Software\OutlookPrint. A missing or
    /// unreadable value gives the caller's default.
    /// </summary>
    public static class Reg
    {
        private const string KeyPath = @"Software\OutlookPrint";

        private static object Get(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                return key?.GetValue(name);
        }

        private static void Set(string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(name, value, kind);
        }

        public static string GetString(string name, string defaultValue) => Get(name)?.ToString() ?? defaultValue;

        public static int GetInt(string name, int defaultValue)
        {
            try { return Get(name) is object value ? Convert.ToInt32(value) : defaultValue; }
            catch (FormatException) { return defaultValue; }
        }

        /// <summary>0 is false, any other number true.</summary>
        public static bool GetBool(string name, int defaultValue) => GetInt(name, defaultValue) != 0;

        public static bool GetBool(string name, bool defaultValue) => GetBool(name, defaultValue ? 1 : 0);

        public static void SetString(string name, string value) => Set(name, value, RegistryValueKind.String);

        public static void SetInt(string name, int value) => Set(name, value, RegistryValueKind.DWord);

        /// <summary>"Page 2 of 10", "2", "2/10" or "none".</summary>
        public static string GetPageNumberFormat() => GetString("PageNumberFormat", "Page 2 of 10");

        /// <summary>Seconds the PDF may take before the print gives up.</summary>
        public static int GetPDFGenTimeout() => GetInt("PDFGenTimeout", 60);

        /// <summary>Empty until a printer has been used.</summary>
        public static string GetCurrentPrinter() => GetString("CurrentPrinter", "");

        public static void SetCurrentPrinter(string printerName) => SetString("CurrentPrinter", printerName);
    }
}
