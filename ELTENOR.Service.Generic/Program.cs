/*
 * Starts the startup routine, passing whether "forceupgrade" was given, then keeps the process
 * alive by polling a static stop flag every five seconds. An unhandled exception is printed, saved
 * to a timestamped file beside the executable, logged as fatal, and ends the process with exit
 * code 1.
 */
using ELTENOR.Launcher.Core;
using System;
using System.Linq;

namespace ELTENOR.Service.Generic
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registered before Start so that exceptions thrown during startup also reach the
            // trapper.
            AppDomain.CurrentDomain.UnhandledException +=
        new UnhandledExceptionEventHandler(UnhandledExceptionTrapper);
            var forceupgrade = args.Contains("forceupgrade");
            var appStartup = new NimbusStartup();
            appStartup.Start(forceupgrade);

            // The flag is checked only after each sleep, so shutdown can lag by up to five
            // seconds.
            while (true)
            {
                // Keep alive
                System.Threading.Thread.Sleep(5000);
                if (NimbusStartup.StopRequested) break;
            }
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ExceptionObject.ToString());
            // Each reporting step has its own empty catch, so a failure in one still lets the next
            // step and the exit run.
            try
            {
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                        , "FatalError_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt"),
                             DateTime.Now.ToString() + Environment.NewLine + e.ExceptionObject.ToString());
            }
            catch { }
            try
            {
                Serilog.Log.Fatal((Exception)e.ExceptionObject, "Fatal Error Occured");
            }
            catch { }
            System.Environment.Exit(1);
        }
    }
}
