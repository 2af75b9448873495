// Stand-in for the WiX Burn engine's API (WixToolset.BootstrapperApplicationApi), which no
// registry here serves. It holds only what src/ calls and plays the engine's part in this
// process: it starts the application and takes its log lines and its exit code.
using System;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public enum LogLevel
    {
        Error
    }

    public interface IEngine
    {
        void Log(LogLevel level, string message);

        void Quit(int exitCode);
    }

    public abstract class BootstrapperApplication
    {
        protected IEngine engine;

        protected abstract void Run();

        // Called by the engine to hand itself over and run the application
        internal void Start(IEngine engine)
        {
            this.engine = engine;
            Run();
        }
    }

    public static class ManagedBootstrapperApplication
    {
        /// <summary>
        /// Runs the application on a thread of its own in the single-threaded apartment, as
        /// WPF demands, and returns when that thread ends.
        /// </summary>
        public static void Run(BootstrapperApplication application)
        {
            var thread = new Thread(() => application.Start(new Engine()));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private class Engine : IEngine
        {
            public void Log(LogLevel level, string message)
            {
                Console.Error.WriteLine($"{level}: {message}");
            }

            public void Quit(int exitCode)
            {
                Console.Error.WriteLine($"Quit: {exitCode}");
            }
        }
    }
}
