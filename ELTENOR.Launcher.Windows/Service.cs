/*
 * Hosts the core startup object on a background thread so the process can run as a Windows service
 * or be driven directly. OnStart spawns a worker that builds and starts the core, then parks in a
 * sleep loop; OnStop stops the core and aborts that worker.
 */
using ELTENOR.Launcher.Windows;
using System.ServiceProcess;
using System.Threading;

namespace ELTENOR.Launcher.Windows
{
    /// <summary>
    /// Allow running as console and Windows service. ServiceBase-derived class with publicly accessible OnStart() and OnStop() methods
    /// </summary>
    class Service : ServiceBase
    {
        Thread workerThread;
        private Core.NimbusStartup AppStartup;

        protected override void OnStart(string[] args)
        {
            this.OnStartPublic(args);
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            this.OnStopPublic();
            base.OnStop();
        }

        public void OnStartPublic(string[] args)
        {
            // The worker assigns AppStartup itself, so a stop that arrives before that assignment
            // hits the exception below.
            workerThread = new Thread(this.RunNoArgs);
            workerThread.Start();
        }

        public void OnStopPublic()
        {
            if(AppStartup == null)
            {
                throw new System.InvalidOperationException("Startup not yet called");
            }

            AppStartup.Stop();

            if (workerThread != null && workerThread.IsAlive)
            {
                workerThread.Abort();
            }
        }

        public void RunNoArgs()
        {
            this.Run(false);
        }

        public void Run(bool forceUpgrade = false)
        {
            AppStartup = new Core.NimbusStartup();

            AppStartup.Start(forceUpgrade);

            // Keeps the worker alive until OnStopPublic aborts it; Run never returns on its own.
            while (true)
                System.Threading.Thread.Sleep(3000);
        }
    }
}
