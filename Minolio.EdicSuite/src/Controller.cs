/*
 * Acts as the startup launcher and does all its work in the constructor, so Program must create
 * the synchronization object and the resources before it. A second instance brings the other
 * process's window forward and then kills itself. If a newer version is known and the last notice
 * is over a day old, the user is offered the download page. Otherwise it starts EdicPlayer for a
 * file argument or EdicTimeline with none, and waits for that process to be ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Minolio.EdicSuite {
	class Controller {
		public Controller() {
			// Program can only be run in one instance.
			if (!Program.interprocessSynchronizationObject.isNewForCurrentAssembly) {
				Program.log.Error("Multiprocess error.");
				try {
					// Processes are matched by name. Only the first other match is restored and
					// focused, and any error is swallowed so the Kill below still runs.
					foreach (Process p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)) {
						if (p.Id != Process.GetCurrentProcess().Id) {
							Minolio.Common.WinApi.User32.ShowWindow(p.MainWindowHandle.ToInt32(), Minolio.Common.WinApi.User32.SW_RESTORE);
							Minolio.Common.WinApi.User32.SetForegroundWindow(p.MainWindowHandle.ToInt32());
							break;
						}
					}
				} catch {}
				Process.GetCurrentProcess().Kill();
			}
			
			
			// The notice time is stored as ticks. The default of 0 ticks lies far in the past, so
			// on a first run the one-day gap is always exceeded.
			if (Program.resources.lastVersion != null && new Version(Application.ProductVersion) < new Version(Program.resources.lastVersion) && DateTime.Now - new DateTime((long)Program.resources.settings.tryGetValue("lastUpdateNotification", typeof(long), 0L)) > new TimeSpan(1, 0, 0, 0)) {
				if (MessageBox.Show(Program.resources.localizedStrings["M_NewVersionAvailable"], Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes) {
					Process.Start(Program.resources.lastVersionDownloadUrl);
					// Choosing Yes skips launching any program and records no timestamp, so the
					// prompt returns on the next start.
					return;
				} else {
					// Choosing No stores the current ticks, which silences the prompt for 24
					// hours.
					Program.resources.settings["lastUpdateNotification"] = DateTime.Now.Ticks.ToString();
				}
			}
			
			var args = Environment.GetCommandLineArgs();
			if (args.Length > 1) {
				// args[0] is this program's own path. args[1] is quoted so a path with spaces
				// stays one argument, and any further arguments are dropped.
				var p = Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Program.resources.applicationDirectoryPath, "EdicPlayer.exe")) { Arguments = String.Format("\"{0}\"", args[1]) });
				p.WaitForInputIdle();
			} else {
				var p = Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Program.resources.applicationDirectoryPath, "EdicTimeline.exe")));
				p.WaitForInputIdle();
			}
		}

		/// <summary>
		/// This handler is static so it works before or without a controller. Killing the process
		/// stops any other handler or cleanup from running.
		/// </summary>
		public static void applicationGotUnhandledException(Exception e) {
			View.ShowError(Program.resources.localizedStrings["M_UnhandledException"]);
			Process.GetCurrentProcess().Kill();
		}
	}
}
