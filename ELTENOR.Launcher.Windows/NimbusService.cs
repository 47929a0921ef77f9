using ELTENOR.Launcher.Core;
using System.ServiceProcess;
using System.Threading;

namespace ELTENOR.Launcher.Windows
{
    internal class NimbusService : ServiceBase
    {
        private Thread workerThread;

        /// <summary>
        /// Assigned on the worker thread inside Run, so OnStopPublic can see null if the stop
        /// arrives before the worker has created it; the worker then does not start it.
        /// </summary>
        private NimbusStartup NimbusStartup;

        /// <summary>
        /// Volatile so the worker loop reads the flag set by the stop thread.
        /// </summary>
        private volatile bool stopRequested;

        protected override void OnStart(string[] args)
        {
            OnStartPublic(args);

            base.OnStart(args);
        }
        protected override void OnStop()
        {
            OnStopPublic();

            base.OnStop();
        }

        public void OnStartPublic(string[] args)
        {
            // Cleared before the thread starts so a restart is not ended at once.
            stopRequested = false;

            workerThread = new Thread(RunNoArgs);

            workerThread.Start();
        }
        public void OnStopPublic()
        {
            stopRequested = true;

            NimbusStartup?.Stop();

            if (workerThread != null && workerThread.IsAlive)
            {
                // Waits at most 5000 ms; the keep-alive loop sleeps 3000 ms between checks, so the
                // thread normally sees stopRequested within that window.
                workerThread.Join(5000);
            }
        }

        /// <summary>
        /// Overload so we can pass reference to start
        /// </summary>
        public void RunNoArgs()
        {
            Run();
        }

        public void Run(bool forceUpgrade = false)
        {
            NimbusStartup = new NimbusStartup();

            // Start the NimbusStartup, unless a stop came first
            if (!stopRequested)
            {
                NimbusStartup.Start(forceUpgrade);
            }

            // Keep alive
            while (!stopRequested)
            {
                Thread.Sleep(3000);
                if (NimbusStartup.StopRequested) break;
            }
        }
    }
}
