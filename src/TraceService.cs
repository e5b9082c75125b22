/*
 * Hosts collection as a Windows service. OnStart parses arguments, builds the trace file and TCP
 * server through TraceServiceConfig, and starts a TraceProcessor. OnStop ends that processor.
 * Failures in either are written to the service log file and rethrown, so the service start or
 * stop is reported as failed.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.ComponentModel;
using Calbevex.EDL.TraceService;
using Calbevex.EDL.Configuration;

namespace Calbevex.EDL.TraceService
{
    class TraceService : ServiceBase
    {
        /// <summary>
        /// These names are also used by TraceServiceInstaller when it registers the service.
        /// </summary>
        public const string DisplayName = "Calbevex Trace Server";
        public const string SvcName = "TelviniaTraceServer";
        public const string Description = "Collects trace information from Calbevex trace clients.";

        private TraceProcessor _processor;

        private IContainer components;

        public TraceService()
        {
            this.ServiceName = SvcName;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {                
                CommandLine cmdLine = new CommandLine(DisplayName);

                try
                {
                    // Parse errors are ignored, and whatever values parsing produced are used as
                    // they stand.
                    cmdLine.Parse(args);
                }
                catch (CommandLine.ParseException)
                {
                }                

                TraceServiceConfig traceConfig = new TraceServiceConfig(
                    new SysConfig(cmdLine.ConfigFilePath), 
                    cmdLine.TracingAddress
                    );

                // Errors reported by the processor go to the service log file.
                _processor = new TraceProcessor(traceConfig, new TraceErrorProcessor(TraceServiceInstaller.SvcLog));

                _processor.BeginProcessing();

                // base.OnStart runs only after processing has started successfully.
                base.OnStart(args);
            }
            catch (Exception ex)
            {
                TraceServiceInstaller.SvcLog(ex.ToString());              
                throw;
            }                       
        }

        protected override void OnStop()
        {
            try
            {
                // Flushes buffered traces and closes the trace file and TCP server.
                _processor.EndProcessing();
            }
           catch (Exception ex)
            {
                TraceServiceInstaller.SvcLog(ex.ToString());
                throw;
            }                     
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = SvcName;
        }
        #endregion
    }
}
