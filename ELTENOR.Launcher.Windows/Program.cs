using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace ELTENOR.Launcher.Windows
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registered before anything else so that a crash during setup or startup is still
            // written to a file and logged.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionTrapper);
            Startup.ConfigureServices();

            // In service mode the flag is read but not passed on; only the console path hands it
            // to Run.
            bool forceUpgrade = args.Contains("forceupgrade");

            if ((!Debugger.IsAttached && !args.Contains("cli")))//run in windows service mode, unless in debug mode
            {
                Console.WriteLine("Starting Service From Windows Service");
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new NimbusService());
            }
            else //If in debug or called with cli argument, then act as regular console app. Allows debugging as windows service.
            {
                Console.WriteLine("Starting Service From Console");
                using (NimbusService service = new NimbusService())
                {
                    // Run loops forever, so the service is only disposed if Run throws.
                    service.Run(forceUpgrade);
                }               
            }
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ExceptionObject.ToString());

            try
            {
                // The file goes beside the executing assembly, and the name is stamped to the
                // second, so two crashes in the same second share one file.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "FatalError_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt"), DateTime.Now.ToString() + Environment.NewLine + e.ExceptionObject.ToString());
            }
            catch { } //don't care, this is a last resort

            try
            {
                Serilog.Log.Fatal((Exception)e.ExceptionObject, "Fatal Error Occured");
            }
            catch { } //don't care, this is a last resort

            // Exit code 1 marks the crash.
            Environment.Exit(1);
        }
    }
}
