// Stand-in for Add-in Express (AddinExpress.MSO): the add-in module, the Outlook application
// events and the ribbon controls, with only the members the add-in uses, plus OnConnection and
// ADXRibbonButton.Click for the host that plays Outlook.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaOutlook }

    public enum ADXRibbonXControlSize { RibbonControlSizeRegular, RibbonControlSizeLarge }

    [Flags]
    public enum ADXRibbons
    {
        Outlook = 1, Excel = 2, Word = 4, Inspector = 8, PowerPoint = 16, PPT_Presentation = 32,
        PPT_Show = 64, PPT_Addin = 128, PPT_Dialog = 256, Publisher = 512, Project = 1024,
        Visio = 2048, Visio_ShapesWindow = 4096, Visio_Dialog = 8192, Access = 16384, OneNote = 32768
    }

    public interface IRibbonControl
    {
        object Context { get; }
    }

    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    public class ADXAddinModule : Component
    {
        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public event EventHandler AddinStartupComplete;

        public virtual IContainer GetContainer() => null;

        public virtual void UninstallControls() { }

        /// <summary>
        /// What the host does when it loads the add-in: hands it the application, hooks the
        /// module's ADXOutlookAppEvents to the application's Quit and raises AddinStartupComplete.
        /// </summary>
        public void OnConnection(object application)
        {
            HostApplication = application;
            CurrentInstance = this;
            var container = GetContainer();
            if (application is Outlook.ApplicationEvents_11_Event events && container != null)
                foreach (var appEvents in container.Components.OfType<ADXOutlookAppEvents>())
                    events.Quit += appEvents.RaiseQuit;
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        }

        private static string AddinKey(Type t) =>
            @"Software\Microsoft\Office\Outlook\Addins\" + ((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute))).Value;

        public static void ADXRegister(Type t)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(t)))
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t), false);
        }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        public event EventHandler Quit;

        internal void RaiseQuit() => Quit?.Invoke(this, EventArgs.Empty);
    }

    public class ADXRibbonControl : Component
    {
        public ADXRibbonControl(IContainer container) { container.Add(this); }

        public string Caption { get; set; }
        public string Id { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public Color ImageTransparentColor { get; set; }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }

        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }

        public int Image { get; set; }
        public ImageList ImageList { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>
        /// The host's click: context is the Explorer or Inspector whose ribbon holds the button.
        /// It runs on the calling thread with its synchronization context, as Outlook calls ribbon
        /// callbacks on its UI thread.
        /// </summary>
        public void Click(object context) => OnClick?.Invoke(this, new RibbonControl(context), false);

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(object context) { Context = context; }
            public object Context { get; }
        }
    }
}
