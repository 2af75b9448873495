using System;
using System.Windows;
using WixToolset.BootstrapperApplicationApi;

namespace FIDODeviceKeyManagerUI
{
    /// <summary>
    /// Hosts the WPF window on the engine's thread; every exit path ends in engine.Quit so the
    /// bundle does not stay running.
    /// </summary>
    public class CustomBootstrapperApplication : BootstrapperApplication
    {
        private App _wpfApplication;
        private MainWindow _mainWindow;

        protected override void Run()
        {
            try
            {
                // Create and setup WPF application
                _wpfApplication = new App();
                // Exit fires after any Shutdown, from the window closing or from RequestExit, and
                // passes the WPF exit code on to the engine.
                _wpfApplication.Exit += OnWpfApplicationExit;

                // Create main window
                _mainWindow = new MainWindow(this);
                _mainWindow.Closed += OnMainWindowClosed;

                // Run WPF application (this will block until application exits)
                _wpfApplication.Run(_mainWindow);
            }
            catch (Exception ex)
            {
                // Log error and quit
                engine.Log(LogLevel.Error, $"Bootstrapper application error: {ex.Message}");
                // HResult becomes the bundle's exit code, so a startup failure is not reported as
                // success.
                engine.Quit(ex.HResult);
            }
        }

        private void OnWpfApplicationExit(object sender, ExitEventArgs e)
        {
            // Ensure clean exit
            engine.Quit(e.ApplicationExitCode);
        }

        private void OnMainWindowClosed(object sender, EventArgs e)
        {
            // Request application shutdown when main window closes
            _wpfApplication?.Shutdown();
        }

        /// <summary>
        /// Requests a graceful shutdown of the application
        /// </summary>
        public void RequestExit(int exitCode = 0)
        {
            // Dispatcher.Invoke runs Shutdown on the UI thread, so RequestExit may be called from
            // any thread.
            if (_wpfApplication?.Dispatcher != null)
            {
                _wpfApplication.Dispatcher.Invoke(() =>
                {
                    _wpfApplication.Shutdown(exitCode);
                });
            }
            else
            {
                // Fallback: direct quit if WPF dispatcher is not available
                engine.Quit(exitCode);
            }
        }
    }
}
