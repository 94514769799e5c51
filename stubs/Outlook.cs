// Stand-in for the Outlook interop assembly (Microsoft.Office.Interop.Outlook): an application
// over mails read from .eml files, its explorer (the selection) and inspector (the open mail),
// and MailItem.SaveAs writing an MHTML file as Outlook does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlSaveAsType { olMHTML = 10 }

    public delegate void ApplicationEvents_11_QuitEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    public interface _Application
    {
        Application Application { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        void Quit();
    }

    public class Application : _Application, ApplicationEvents_11_Event
    {
        private ApplicationEvents_11_QuitEventHandler _quit;

        public Application(IEnumerable<MailItem> mails)
        {
            Mails = new List<MailItem>(mails);
            Explorer = new Explorer();
        }

        public List<MailItem> Mails { get; }
        public Explorer Explorer { get; }
        /// <summary>The open mail window, or null.</summary>
        public Inspector Inspector { get; set; }
        Application _Application.Application => this;

        public Explorer ActiveExplorer() => Explorer;
        public Inspector ActiveInspector() => Inspector;

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add { _quit += value; }
            remove { _quit -= value; }
        }

        /// <summary>
        /// Quit only raises the Quit event here; Outlook's Quit also shuts Outlook down.
        /// </summary>
        public void Quit() => _quit?.Invoke();
    }

    public class Explorer
    {
        public Selection Selection { get; } = new Selection();
    }

    public class Inspector
    {
        public Inspector(object currentItem) { CurrentItem = currentItem; }
        public object CurrentItem { get; }
    }

    public class Selection
    {
        public List<object> Items { get; } = new List<object>();
        public int Count => Items.Count;
        public object this[int index] => Items[index - 1];
    }

    public class MailItem
    {
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly string[] _body;

        /// <summary>Reads an .eml file: header lines, a blank line, then a plain-text body.</summary>
        public MailItem(string emlPath)
        {
            var lines = File.ReadAllLines(emlPath);
            int i = 0;
            for (; i < lines.Length && lines[i].Trim().Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    _headers.Add(new KeyValuePair<string, string>(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }
            _body = lines.Skip(i + 1).ToArray();
            Subject = _headers.Find(h => h.Key.Equals("Subject", StringComparison.OrdinalIgnoreCase)).Value ?? "";
        }

        public string Subject { get; }

        /// <summary>
        /// Writes a MIME multipart/related file whose HTML part holds one paragraph per header
        /// line ("Date" shown as "Sent"), an empty paragraph, then one per body line.
        /// </summary>
        public void SaveAs(string Path, object Type)
        {
            // Type is ignored and MHTML is always written, whereas Outlook writes the format Type
            // names.
            var html = new StringBuilder("<html><body>\r\n");
            foreach (var h in _headers)
            {
                string name = h.Key.Equals("Date", StringComparison.OrdinalIgnoreCase) ? "Sent" : h.Key;
                html.Append("<p><b>").Append(WebUtility.HtmlEncode(name)).Append(":</b> ").Append(WebUtility.HtmlEncode(h.Value)).Append("</p>\r\n");
            }
            html.Append("<p></p>\r\n");
            foreach (var line in _body)
                html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>\r\n");
            html.Append("</body></html>\r\n");

            const string boundary = "----=_NextPart_OutlookMail";
            File.WriteAllText(Path,
                "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/related; boundary=\"" + boundary + "\"; type=\"text/html\"\r\n\r\n" +
                "--" + boundary + "\r\n" +
                "Content-Type: text/html; charset=\"utf-8\"\r\n" +
                "Content-Transfer-Encoding: 8bit\r\n\r\n" +
                html +
                "\r\n--" + boundary + "--\r\n", new UTF8Encoding(false));
        }
    }
}
