/*
 * Adds warning and error message boxes titled with localized strings, and sets up the splash
 * form's color, company, product, version and about text. The product name and version are read
 * from EdicSuite.exe's file version info, not from the running assembly. The delegate's two
 * handlers are attached to the splash's Shown and FormClosing events, so a null delegate fails in
 * the constructor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Minolio.EdicSuite {
	class View : Minolio.Common.View {
		internal interface ViewDelegate {
			void viewDidFirstAppear(object sender, EventArgs e);
			void viewWillDeinit(object sender, FormClosingEventArgs e);
		}
		
		readonly ViewDelegate viewDelegate;

		public DialogResult ShowYesNoWarning(String message) {
			return MessageBox.Show(message, Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
		}
		
		public DialogResult ShowWarning(String message) {
			return MessageBox.Show(message, Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>
		/// This method is static so Controller's unhandled-exception handler can call it without a
		/// View instance.
		/// </summary>
		public static DialogResult ShowError(String message) {
			return MessageBox.Show(message, Program.resources.localizedStrings["V_Error"], MessageBoxButtons.OK, MessageBoxIcon.Stop);
		}

		public View(ViewDelegate viewDelegate) {
			this.viewDelegate = viewDelegate;

			splash.color = Color.FromArgb(251, 204, 111);
			splash.company = Program.resources.localizedStrings["V_Minolio"];
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(Program.resources.applicationDirectoryPath, "EdicSuite.exe"));
			splash.product = info.ProductName;
			splash.version = Program.resources.localizedStrings["V_Version"] + " " + info.ProductVersion;
			splash.about = String.Format("{0}\n{1}", Program.resources.localizedStrings["M_Credits"], Program.resources.localizedStrings["M_Copyright"]);
			
			// viewDidFirstAppear runs each time Shown fires, which a form does only on its first
			// display.
			splash.Shown += this.viewDelegate.viewDidFirstAppear;
			splash.FormClosing += this.viewDelegate.viewWillDeinit;
		}
	}
}
