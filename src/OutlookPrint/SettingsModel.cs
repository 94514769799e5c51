/*
 * Plain data holder for the add-in's settings: which mail header fields to show, the PDF timeout,
 * a page limit, and whether logging is on.
 */
namespace OutlookPrint
{
    internal sealed class SettingsModel
    {
        public bool ShowTo { get; set; }
        public bool ShowFrom { get; set; }
        public bool ShowCc { get; set; }
        public bool ShowImportance { get; set; }
        public bool ShowSent { get; set; }
        public bool ShowSubject { get; set; }
        public bool ShowAttachments { get; set; }
        public int TimeoutPdfMs { get; set; }
        public int PageLimit { get; set; }
        public bool Logging { get; set; }
    }
}
