/*
 * Starts the application. It logs the environment, routes unhandled exceptions from the UI thread
 * and the app domain to the log and the controller, builds the shared objects and runs the main
 * form's message loop. Resources must exist before Model, because the notifier reads the watch
 * list and blacklist while Model is constructed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Minolio.Common;

namespace Minolio.EdicTimeline {
    internal class Program {
        /// <summary>
        /// The logger is named after the executable's file name without its extension.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));
        public static InterprocessSynchronizationObject interprocessSynchronizationObject;
        public static Resources resources;
        static Controller controller;
        public static View view;
        public static Model model;

        [STAThread]
        static void Main(string[] args) {
            log.Info(string.Format("{0}; {1}; {2}", Environment.OSVersion, Application.ProductVersion, string.Join(" ", args)));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
                log.Error(e.Exception);
                controller.applicationGotUnhandledException(e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
                log.Error((Exception)e.ExceptionObject);
                controller.applicationGotUnhandledException((Exception)e.ExceptionObject);
            };
            interprocessSynchronizationObject = new InterprocessSynchronizationObject();
            resources = new Resources();
            controller = new Controller();
            view = new View(controller);
            // The controller is also the model's delegate, so it receives loop calls, searcher
            // start and end, and worker exceptions.
            model = new Model(controller);
            Application.Run(view.mainForm);
        }
    }
}
