using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using OutlookPrint;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    /// <summary>
    /// Plays Outlook for the add-in: loads the mails given as .eml files, connects AddinModule,
    /// and shows an explorer window (the mail list) and inspector windows (an open mail), each
    /// with the buttons of the add-in's ribbon for it. Closing the explorer quits.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, for its common dialogs among others.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Connected first, because the explorer's constructor reads the add-in's ribbon
            // buttons.
            var app = Start(args);
            System.Windows.Forms.Application.Run(new ExplorerWindow(app));
        }

        /// <summary>Makes the application over the mails and loads the add-in into it.</summary>
        public static Outlook.Application Start(IEnumerable<string> emlFiles)
        {
            var app = new Outlook.Application(emlFiles.Select(f => new Outlook.MailItem(f)));
            new AddinModule().OnConnection(app);
            return app;
        }

        /// <summary>The buttons the add-in puts on the ribbon of the given kind of window.</summary>
        public static List<ADXRibbonButton> RibbonButtons(ADXRibbons ribbon) =>
            AddinModule.CurrentInstance.GetContainer().Components.OfType<ADXRibbonTab>()
                .Where(tab => (tab.Ribbons & ribbon) != 0)
                .SelectMany(tab => tab.Controls).SelectMany(group => group.Controls)
                .OfType<ADXRibbonButton>().ToList();

        /// <summary>
        /// A tab counts when its Ribbons flags share a bit with ribbon. A click passes context, the
        /// explorer or an inspector, to the button.
        /// </summary>
        internal static FlowLayoutPanel Ribbon(ADXRibbons ribbon, object context)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            foreach (var button in RibbonButtons(ribbon))
            {
                var ribbonButton = button;
                var control = new Button { Text = ribbonButton.Caption, AutoSize = true };
                new ToolTip().SetToolTip(control, ribbonButton.ScreenTip);
                control.Click += (s, e) => ribbonButton.Click(context);
                bar.Controls.Add(control);
            }
            return bar;
        }
    }

    internal class ExplorerWindow : Form
    {
        public ExplorerWindow(Outlook.Application app)
        {
            var list = new ListBox { Dock = DockStyle.Fill };
            foreach (var mail in app.Mails)
                list.Items.Add(mail.Subject);
            // The selection is emptied, then set to the mail at the list index. That index matches
            // app.Mails because the list was filled in that order.
            list.SelectedIndexChanged += (s, e) =>
            {
                app.Explorer.Selection.Items.Clear();
                if (list.SelectedIndex >= 0)
                    app.Explorer.Selection.Items.Add(app.Mails[list.SelectedIndex]);
            };
            list.DoubleClick += (s, e) =>
            {
                // Every double-click opens a new window, even for a mail that is already open.
                if (list.SelectedIndex >= 0)
                    new InspectorWindow(app, app.Mails[list.SelectedIndex]).Show(this);
            };
            // The control added last docks first: the ribbon goes on top, the label under it, and
            // the list fills the rest.
            Controls.Add(list);
            Controls.Add(new Label { Dock = DockStyle.Top, Text = "Double-click a mail to open it." });
            Controls.Add(Program.Ribbon(ADXRibbons.Outlook, app.Explorer));
            ClientSize = new Size(600, 300);
            Text = "Inbox - Outlook";
            // Raises the add-in's Quit event.
            FormClosed += (s, e) => app.Quit();
        }
    }

    internal class InspectorWindow : Form
    {
        public InspectorWindow(Outlook.Application app, Outlook.MailItem mail)
        {
            var inspector = new Outlook.Inspector(mail);
            // Set on Shown and on every activation, so ActiveInspector gives the message window
            // focused last.
            EventHandler activate = (s, e) => app.Inspector = inspector;
            Shown += activate;
            Activated += activate;
            FormClosed += (s, e) =>
            {
                // Only if no other message window has become active since.
                if (app.Inspector == inspector)
                    app.Inspector = null;
            };
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = mail.Subject });
            Controls.Add(Program.Ribbon(ADXRibbons.Inspector, inspector));
            ClientSize = new Size(500, 200);
            Text = mail.Subject + " - Message";
        }
    }
}
