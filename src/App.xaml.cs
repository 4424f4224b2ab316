/*
 * Makes sure only one copy of the setup app runs, using a named system semaphore created before
 * any other App code, and wraps the WPF startup and exit steps around a shared main controller and
 * a logger. Startup registers the crash handler, opens the log, then initializes the controller;
 * exit destroys the controller and closes the log last. Dispatcher exceptions are either swallowed
 * or left to end the app, depending on DoHandle, while app-domain exceptions are only logged.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Windows;
using Setup.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the named semaphore stays open for the life of the process,
        /// and a second copy finds it already exists.
        /// </summary>
        private static readonly Semaphore singleInstanceWatcher_;
        private static readonly bool createdNew_;

        static App()
        {
            // The name is the assembly name, so every copy of this executable asks for the same
            // semaphore; createdNew_ is false when another process already created it.
            singleInstanceWatcher_ = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out createdNew_);

            if (!createdNew_)
            {
                Setup.Controls.Logger.log_error("Another instance of this app must be running now", (int)Setup.Controls.Logger.Building_Block.General, "App", "SourceInitialize");

                // Runs inside the static constructor, so the second copy exits before the App
                // object is built and no window appears.
                System.Environment.Exit(-1);
            }
        
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Setp the program crash handling...
            AppDomain.CurrentDomain.UnhandledException +=
               new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            //Setup the log
            Setup.Controls.Logger.init("BRIVERIA Manager", AppDomain.CurrentDomain.BaseDirectory + @"Log");
            Setup.Controls.Logger.enable((int)Setup.Controls.Logger.Building_Block.General);

            Setup.Controls.Logger.log_info("App is starting", typeof(App).Name, "OnStartup");

            //Do app initial...
            if (MainControl.Instance().Initialize() == false)
                Setup.Controls.Logger.log_error("MainControl.Instance().Initialize() failed...", (int)Setup.Controls.Logger.Building_Block.General, "App", "OnStartup");

            // Called after the controller is initialized, so it is ready before the base class
            // raises the Startup event.
            base.OnStartup(e);

        }

        protected override void OnExit(ExitEventArgs e)
        {
            //Release the instance
            if (MainControl.Instance().Destroy() == false)
                Setup.Controls.Logger.log_error("MainControl.Instance().Destroy() failed...", (int)Setup.Controls.Logger.Building_Block.General, "App", "OnExit");
            
            Setup.Controls.Logger.log_info("App is closing", typeof(App).Name, "OnExit");

            // Closed after the final info message so that message can still be written.
            Setup.Controls.Logger.close();


            base.OnExit(e);
        }

        //The flag for Catch the exception handling
        public bool DoHandle { get; set; }

        /// <summary>
        /// Keeps the UI alive only while DoHandle is true; with false the exception stays unhandled
        /// and WPF shuts the app down after it is logged.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (DoHandle) //Procedure do not be interrupt...
            {
                Setup.Controls.Logger.log_error("Exception on UI Thread occurs, e.Exception.Message: " +
                              e.Exception.Message + ", e.Exception.ToString: " + e.Exception.ToString() + ", e.Exception.StackTrace: " + e.Exception.StackTrace,
                              (int)Setup.Controls.Logger.Building_Block.General, typeof(App).Name, "Application_DispatcherUnhandledException");

                e.Handled = true;
            }
            else                  //Procedure was interrupt, at the moment uninstall...
            {
                Setup.Controls.Logger.log_error("Application is going to close! Uncaught Exception on UI Thread occurs, e.Exception.Message: " +
              e.Exception.Message + ", e.Exception.ToString: " + e.Exception.ToString() + ", e.Exception.StackTrace: " + e.Exception.StackTrace,
              (int)Setup.Controls.Logger.Building_Block.General, typeof(App).Name, "Application_DispatcherUnhandledException");

                e.Handled = false;
            }

        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            Setup.Controls.Logger.log_error("Uncaught Thread Exception : " + ex.ToString(), (int)Setup.Controls.Logger.Building_Block.General, typeof(App).Name, "CurrentDomain_UnhandledException");
        }
    }
}
