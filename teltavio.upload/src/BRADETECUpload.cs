using NLog;
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;

namespace teltavio.upload
{
    /// <summary>
    /// Windows service that polls the configured upload modules on a fixed interval from a single
    /// background thread.
    /// </summary>
    public class BRADETECUpload : ServiceBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static and read across threads without a lock, so the worker sees the stop request at
        /// its next check, at most about one second later while sleeping.
        /// </summary>
        private static bool serviceAllowedToRun = true;
        private Thread uploadThread;
        private System.ComponentModel.IContainer components = null;

        public BRADETECUpload()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Entry point for the debug switch; it runs the same start path without the service
        /// control manager.
        /// </summary>
        internal void Start()
        {
            logger.Info("Service starten vanuit debug mode.");
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            logger.Info("Service wordt gestart.");

            // Kick off the first worker thread to do actual work.  The service OnStart
            // should spawn a thread or two for its own purposes
            ThreadStart ts = new ThreadStart(UploadWorkerFunction);
            uploadThread = new Thread(ts);
            uploadThread.Start();
        }

        protected override void OnStop()
        {
            logger.Info("Service wordt gestopt.");
            serviceAllowedToRun = false;
            // Waits up to five minutes for the worker to finish its current upload round before
            // the stop returns.
            uploadThread.Join(new TimeSpan(0, 5, 0));
        }

        private void UploadWorkerFunction()
        {
            //get the intervall, when the upload should check for files to upload.
            int totalSleepTime = int.Parse(ConfigurationManager.AppSettings.Get("intervalToCheckForFilesToUpload"));

            while (serviceAllowedToRun)
            {
                logger.Info("Tijd om te kijken of er bestanden klaar staan.");
                UploadManager.UploadFiles();

                // Checked again so a stop during an upload round skips the sleep and leaves the
                // loop at once.
                if (serviceAllowedToRun)
                    // Sleep in one-second increments so it is responsive to service
                    // shutdown
                    SleepIntermittently(totalSleepTime);
            }

            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// Sleeps in one-second steps until totalTime is reached or a stop is requested; with 60000
        /// it takes sixty steps, and a value of zero or below returns immediately.
        /// </summary>
        private static void SleepIntermittently(int totalTime)
        {
            int startTime = 0;
            int curDelay = 1000; // 1 second delay
            while (serviceAllowedToRun && startTime < totalTime)
            {
                Thread.Sleep(curDelay);
                startTime += curDelay;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BRADETECUpload";
        }
    }
}
