/*
 * Entry point: logs the OS, product version and arguments, and sends unhandled exceptions from any
 * thread to the log and the controller. It builds the shared objects and runs the main form's
 * message loop.
 */
using System;
using System.Windows.Forms;
using Minolio.Common;
using System.Reflection;
using System.IO;
using log4net;

namespace Minolio.EdicPlayer {
    static class Program {
        /// <summary>
        /// The logger is named after the executable's file name without extension.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location));

        public static InterprocessSynchronizationObject interprocessSynchronizationObject;

        public static Resources resources;
        
        static Controller controller;
        public static View view;
        public static Model model;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args) {
            log.Info(String.Format("BEGIN: {0}; {1}; {2}", Environment.OSVersion, Application.ProductVersion, String.Join(" ", args)));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions and those from any other thread are handled the same way:
            // logged, then passed to the controller.
            Application.ThreadException += (sender, e) => {
                log.Error(e.Exception);
                controller.applicationGotUnhandledException(e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                log.Error((Exception)e.ExceptionObject);
                controller.applicationGotUnhandledException((Exception)e.ExceptionObject);
            };

            interprocessSynchronizationObject = new InterprocessSynchronizationObject();
            resources = new Resources();
            // The controller is created before the view and model, which both take it; it is the
            // model's ModelDelegate.
            controller = new Controller();
            view = new View(controller);
            // Constructing the model initialises the audio device; no file is loaded until Load is
            // called.
            model = new Model(controller);

            // Blocks on the message loop until the main form closes.
            Application.Run(view.mainForm);
        }
    }
}
