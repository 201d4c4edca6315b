using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Minolio.Common;

namespace Minolio.EdicSuite {
	/// <summary>
	/// Main returns once the Controller finishes, and no message loop is started here.
	/// </summary>
	static class Program {
		public static readonly ILog log = LogManager.GetLogger(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
		public static InterprocessSynchronizationObject interprocessSynchronizationObject;
		public static Resources resources;
		static Controller controller;
		public static View view;

		[STAThread]
		static void Main(string[] args) {
			log.Info(String.Format("BEGIN: {0}; {1}; {2}", Environment.OSVersion, Application.ProductVersion, String.Join(" ", args)));
			
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Exceptions on the UI thread and on other threads both go to the same controller
			// handler, each logged first; it is static, as they come while the controller is built.
			Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
				log.Error(e.Exception);
				Controller.applicationGotUnhandledException(e.Exception);
			};
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
				log.Error((Exception)e.ExceptionObject);
				Controller.applicationGotUnhandledException((Exception)e.ExceptionObject);
			};

			// The order matters: the instance check must exist before Controller reads it, and
			// Controller reads resources.
			interprocessSynchronizationObject = new InterprocessSynchronizationObject();
			resources = new Resources();
			controller = new Controller();
		}
	}
}
