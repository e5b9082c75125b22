/*
 * Bundles what TraceProcessor needs: the trace file, the TCP server and the message receive
 * timeout. These are built either from system config or from parts the caller supplies. If the
 * trace file cannot be initialized, the configured path is switched to a freshly generated name
 * and construction is retried once, with the reasons recorded for tracing. Cleanup closes the file
 * and stops the server if it is still running.
 */
using System;
using System.Net;
using Calbevex.Software.Cdnlib.Net;
using Calbevex.EDL.Configuration;

namespace Calbevex.EDL.TraceService
{
    public class TraceServiceConfig
    {
        /// <summary>
        /// The default interval, in milliseconds, at which TraceProcessor connections check whether
        /// to stop.
        /// </summary>
        public const int StopCheckInterval = 
            2500;

        private int _messageReceiveTimeout;
        private TcpServer _tcpServer;
        private TraceFile _traceFile;
        private IFileNameGenerator _fileNameGenerator;            

        public TraceServiceConfig(ISysConfig sysConfig, IPEndPoint tracingAddress) :
            this(sysConfig, tracingAddress, new FileNameGenerator())
        {            
        }

        public TraceServiceConfig(ISysConfig sysConfig, IPEndPoint tracingAddress, IFileNameGenerator fileNameGenerator)
        {
            if (sysConfig == null)
            {
                throw new ArgumentNullException("sysConfig");
            }

            // This must be assigned before Init's arguments are evaluated, because InitTraceFile's
            // fallback uses it.
            _fileNameGenerator = fileNameGenerator;

            // Arguments are evaluated left to right, so the trace file is created before the TCP
            // server.
            this.Init(
                this.InitTraceFile(sysConfig), 
                this.InitTcpServer(sysConfig, tracingAddress),
                sysConfig.MessageReceiveTimeout.GetValue()
                );
        }

        public TraceServiceConfig(TraceFile traceFile, TcpServer tcpServer, int messageReceiveTimeout)
        {
            _fileNameGenerator = new FileNameGenerator();

            this.Init(traceFile, tcpServer, messageReceiveTimeout);
        }       

        // ---------------------------------------------------------
        // properties
        // ---------------------------------------------------------

        public TcpServer TcpServer
        {
            get { return _tcpServer; }
        }

        public TraceFile TraceFile
        {
            get { return _traceFile; }
        }

        public int MessageReceiveTimeout
        {
            get { return _messageReceiveTimeout; }
        }

        // ---------------------------------------------------------
        // methods
        // ---------------------------------------------------------

        public void Cleanup()
        {
            _traceFile.Close();

            // The server is normally stopped already by EndProcessing, so Stop runs only if it is
            // still up.
            if (!_tcpServer.IsShutdown)
            {
                _tcpServer.Stop();
            }
        }        

        private TraceFile InitTraceFile(ISysConfig config)
        {
            TraceFile traceFile = null;

            try
            {
                traceFile = new TraceFile(config);
            }
            catch (TraceFileInitializationException)
            {
                // The new name is written back into the shared config so the retry, and any later
                // reader, sees it. For example, "Trace.trc" becomes "Trace-1.trc", or the next
                // free number. The retry is not guarded, so a second failure propagates.
                config.TraceFile.SetValue(_fileNameGenerator.Generate(String.IsNullOrEmpty(config.TraceFile.GetValue()) ? TraceFile.DefaultFilePath : config.TraceFile.GetValue()));
                traceFile = new TraceFile(config);
                // These errors are added after construction, and TraceProcessor traces them when
                // processing begins.
                traceFile.InitializationErrors.Add(TraceServiceRes.CorruptedTraceFileError);
                traceFile.InitializationErrors.Add(string.Format(TraceServiceRes.TraceFileRenamedMsgFmt, System.IO.Path.GetFileName(traceFile.FilePath)));
            }

            return traceFile;
        }

        private TcpServer InitTcpServer(ISysConfig sysConfig, IPEndPoint tracingAddress)
        {
            // An explicit tracing address takes precedence over the configured port.
            if (tracingAddress != null)
            {
                return new TcpServer(tracingAddress);
            }

            else
            {
                return new TcpServer(sysConfig.TraceServerPort.GetValue());
            }
        }

        private void Init(TraceFile traceFile, TcpServer tcpServer, int messageReceiveTimeout)
        {
            _traceFile = traceFile;
            _tcpServer = tcpServer;
            _messageReceiveTimeout = messageReceiveTimeout;
        }
    }

}
