/*
 * Starts the application with the dotnet host, using application/ under the install directory as
 * the working directory. It keeps the process handle so it can tell whether the application is
 * running and stop it.
 */
using System.Diagnostics;
using System.IO;
using Serilog;

namespace ELTENOR.Launcher.Core
{
    /// <summary>
    /// Starts application/ELTENOR.dll beside the launcher with dotnet, and stops it.
    /// </summary>
    public class AppLauncher
    {
        private Process _application;

        /// <summary>
        /// False before the first start, and false once the process has exited.
        /// </summary>
        public bool IsRunning => _application != null && !_application.HasExited;

        public void AutostartNimbus()
        {
            // Starting twice does nothing while the first process is still alive.
            if (IsRunning) return;

            string applicationDirectory = Path.Combine(NimbusStartup.InstallDir, "application");
            Log.Information("Starting Nimbus from > {0} <", applicationDirectory);
            _application = Process.Start(new ProcessStartInfo("dotnet", "ELTENOR.dll")
            {
                WorkingDirectory = applicationDirectory,
                UseShellExecute = false
            });
            Log.Information("Nimbus started with process id {0}", _application.Id);
        }

        public void StopNimbus()
        {
            if (!IsRunning) return;

            Log.Information("Stopping Nimbus process {0}", _application.Id);
            // Kill(true) ends the whole process tree, and WaitForExit returns only after it has
            // gone, so the files are no longer in use.
            _application.Kill(true);
            _application.WaitForExit();
        }
    }
}
