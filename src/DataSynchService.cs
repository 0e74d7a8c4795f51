/*
 * Runs a Windows service whose start-up launches a background thread that loops forever. Each pass
 * reads the sync interval from the database, synchronizes POS data through Core.Scheduler using
 * the configured connection string, application key, discount template source ID and service URL,
 * then sleeps. Failures in either step are logged and written to the event log, and the loop
 * carries on. The worker thread and OnStop share the scheduler held in FobjCore.
 */
using CLUBSCHEDULER.Core;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace CLUBSCHEDULER.DataSynchService
{
    public class DataSynchService : ServiceBase
    {
        /// <summary>
        /// Shared across loop passes; keeps its last value when a fetch fails, so 300 applies until
        /// the first successful fetch.
        /// </summary>
        private static int FiFrequency = 300;
        /// <summary>
        /// Read once when the type initializes; AppSettings yields null for a missing key.
        /// </summary>
        private static string FsConnectionString = ConfigurationManager.AppSettings["ConnectionString"];
        private static string FsWSToucheServiceURL = ConfigurationManager.AppSettings["WSToucheServiceURL"];
        private static string FsWSDiscountTemplateSourceID = ConfigurationManager.AppSettings["WSDiscountTemplateSourceID"];
        private static string FsWSApplicationKey = ConfigurationManager.AppSettings["WSApplicationKey"];

        /// <summary>
        /// Set by the worker thread, read by OnStop and cleared when the worker exits.
        /// </summary>
        Core.Scheduler FobjCore;

        private System.ComponentModel.IContainer components = null;

        public DataSynchService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Core.Scheduler objCore = new Core.Scheduler();
            try
            {
                objCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "Starting Service. ", true, "", "");

                // Work runs on its own thread so OnStart returns promptly to the service
                // controller.
                ThreadStart objThreadStart = new ThreadStart(this.doProcess);
                Thread objThread = new Thread(objThreadStart);
                // A background thread does not keep the process alive once the service stops.
                objThread.IsBackground = true;
                objThread.Start();
            }
            catch (Exception ex)
            {
                objCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "Error Starting Service. " + ex.Message, true, "", "");
                EventLog.WriteEntry("Web Club++ Data Synch Service", "Error Starting Service. " + ex.Message, EventLogEntryType.Error);
            }
        }

        private void doProcess()
        {
            this.FobjCore = new Core.Scheduler();
            string sSettingXml = string.Empty;

            try
            {
                FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "Service Started Successfully...", false, "", "");

                while (true)
                {
                    try
                    {
                        // On failure the ref string is logged as returned and the previous
                        // interval is kept.
                        if (FobjCore.FetchServiceFrequency(FsConnectionString, ref sSettingXml))
                            FiFrequency = FobjCore.DATA_SYNC_FREQUENCY;
                        else
                            FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, sSettingXml, false, "", "");
                    }
                    catch (Exception ex)
                    {
                        FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "Scheduler Settings - Error: " + ex.Message, true, "", "");
                        EventLog.WriteEntry("WebClub ++ Data Synch Services", ex.Message, EventLogEntryType.Warning);
                        // This pause treats the interval as seconds, unlike the minute-based
                        // sleep below.
                        Thread.Sleep(FiFrequency * 1000);
                    }

                    try
                    {
                        FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "POS Data Synch Start", false, "", "");
                        // Runs after the frequency step whatever its outcome, since that step's
                        // errors are caught separately.
                        FobjCore.SynchPOSData(FsConnectionString, FsWSApplicationKey, FsWSDiscountTemplateSourceID, FsWSToucheServiceURL);
                    }
                    catch (Exception ex)
                    {
                        FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "Synch POS Data - Error: " + ex.Message, true, "", "");
                        EventLog.WriteEntry("WebClub++ Data Synch Services", ex.Message, EventLogEntryType.Warning);
                    }

                    FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, "POS Data Synch break for " + FiFrequency.ToString() + " minutes", false, "", "");
                    // With the default 300 this sleeps 300 × 60 × 1000 = 18,000,000 ms; the
                    // product must fit an int, so the interval must stay at or below 35791.
                    Thread.Sleep(FiFrequency * 60 * 1000);
                }
            }
            catch (Exception ex)
            {
                // Reached only if an exception escapes the inner handlers, such as one thrown
                // while logging; the loop then ends for good.
                FobjCore.doLog(FsConnectionString, (int)LogType.WINDOWS, ex.Message, true, "", "");
            }
            finally
            {
                FobjCore = null;
            }
        }

        protected override void OnStop()
        {
            // FobjCore may be null if the worker has not started yet or has already exited, so a
            // fresh scheduler is used for the log.
            Core.Scheduler objCore = FobjCore ?? new Core.Scheduler();
            // Unlike the worker's entries, this one is logged with the DATABASE log type.
            objCore.doLog(FsConnectionString, (int)LogType.DATABASE, "Service stopped successfully...", false, "", "");

            base.OnStop();
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)){
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
