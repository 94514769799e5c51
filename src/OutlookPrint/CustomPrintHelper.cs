using System.Drawing.Printing;
using System.Windows.Forms;

namespace OutlookPrint
{
	/// <summary>
	/// Wraps a PrintDocument and shows a printer dialog for it.
	/// </summary>
	public class CustomPrintHelper
	{
		private readonly PrintDocument _doc = new PrintDocument();

		public CustomPrintHelper() { }

		/// <summary>
		/// Shows a native printer selection dialog and prints the PrintDocument.
		/// </summary>
		/// <param name="owner">Optional Win32 owner window to make the dialog modal to the Outlook window.</param>
        public void ShowPrintDialogAndPrint(System.Windows.Forms.IWin32Window owner = null)
		{
			using (var dlg = new PrintDialog())
			{
				dlg.UseEXDialog = true;
				dlg.Document = _doc;
				dlg.AllowSomePages = true;
				// The dialog opens preset to page 1 only; the user may change the range before
				// printing.
				dlg.PrinterSettings.PrintRange = PrintRange.SomePages;
				dlg.PrinterSettings.FromPage = 1;
				dlg.PrinterSettings.ToPage = 1;
				var result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
				if (result == DialogResult.OK)
				{
					// Prints only on OK; Cancel or close prints nothing.
					_doc.Print();
				}
			}
		}

        private void OnPrintPage(object sender, PrintPageEventArgs e) { }
	}
}
