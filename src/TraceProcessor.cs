/*
 * Runs trace collection for the service. It subscribes to TCP server connections and serves each
 * connection until stop, buffering incoming trace requests in memory and flushing them sorted to
 * the trace file. BeginProcessing and EndProcessing may each be called once, in that order. The
 * trace buffer is guarded by its own lock. Trace file writes and copies share _traceFileLock so
 * they never interleave. _stopEvents tracks live connections so shutdown can wait for them.
 * Optional events are signalled after each trace or copy request so callers can observe progress.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using Calbevex.Software.Cdnlib.Net;
using Calbevex.Software.Cdnlib.Util;
using Calbevex.Software.Cdnlib.Util.Delegates;
using Calbevex.Software.Cdnlib.Protocol;
using Calbevex.EDL.Trace;
using System.Collections.Generic;
using Calbevex.EDL;

namespace Calbevex.EDL.TraceService
{
    public class TraceProcessor
    {        
        private const int ShortStopCheckInterval = 100;

        /// <summary>
        /// Volatile because connection threads poll it through IsStopped while StopServer sets it
        /// from another thread. It starts true, so IsRunning is false before BeginProcessing.
        /// </summary>
        private volatile bool _stopped = true;
        private int _stopCheckInterval = TraceServiceConfig.StopCheckInterval;

        /// <summary>
        /// Set at start and never reset. A second BeginProcessing throws, and so does any call made
        /// after EndProcessing.
        /// </summary>
        private bool _processed;
        private EventWaitHandle _traceRequestEvent;
        private EventWaitHandle _traceFileCopyRequestEvent;
        private TraceServiceConfig _traceConfig;
        private TraceErrorProcessor _errorProcessor;

        private object _traceFileLock = new object();
        /// <summary>
        /// Buffer threshold. With the default of 2000, the 2001st stored request starts a
        /// background flush.
        /// </summary>
        private int _storageCount = 2000;
        private readonly List<WaitHandle> _stopEvents = new List<WaitHandle>();
        private readonly List<TelviniaTraceRequest> _traceList = new List<TelviniaTraceRequest>();

        public TraceProcessor(TraceServiceConfig traceConfig, TraceErrorProcessor errorProcessor) :
            this(traceConfig, errorProcessor, null, null)
        {            
        }

        /// <summary>
        /// errorProcessor and both events may be null. ProcessError and SignalEvent check for null
        /// before use.
        /// </summary>
        public TraceProcessor(TraceServiceConfig traceConfig, TraceErrorProcessor errorProcessor, EventWaitHandle traceRequestEvent, EventWaitHandle traceFileCopyRequestEvent) 
        {
            if (traceConfig == null)
            {
                throw new ArgumentNullException("traceConfig");
            }            

            _traceConfig = traceConfig;            
            _errorProcessor = errorProcessor;
            _traceRequestEvent = traceRequestEvent;
            _traceFileCopyRequestEvent = traceFileCopyRequestEvent;
        }           

        // ---------------------------------------------------------
        // properties
        // ---------------------------------------------------------

        public bool IsRunning
        {
            get { return !_stopped; }
        }

        public TraceServiceConfig Config
        {
            get { return _traceConfig; }
        }

        public int StopCheckInterval
        {
            get { return _stopCheckInterval; }
            set { _stopCheckInterval = value; }
        }        

        public int StorageCount
        {
            get { return _storageCount; }
            set { _storageCount = value; }
        }

        // ---------------------------------------------------------
        // public methods
        // ---------------------------------------------------------       

        public void BeginProcessing()
        {
            if (_processed)
            {
                throw new InvalidOperationException(TraceServiceRes.TraceProcessorCantStartStopMultipleTimesError);
            }

            try
            {                
                this.StartServer();
                // Runs after the server starts, so recovered file problems are buffered and
                // written like any other trace.
                this.TraceInitializationErrors();
            }
            catch (Exception ex)
            {
                // The error is reported and then rethrown. _processed may already be true, so a
                // failed start cannot be retried on this instance.
                ProcessError(ex.ToString());
                throw;
            }
        }

        public void EndProcessing()
        {
            if (!_processed)
            {
                throw new InvalidOperationException(TraceServiceRes.TraceProcessorCantStopBeforeStartError);
            }

            try
            {                
                // Order matters here. Stopping the server lets the serve loops exit, waiting
                // ensures no connection is still storing requests, and only then is the buffer
                // flushed, so late traces are not lost.
                this.StopServer();

                // join with and cleanup all stop waiter threads
                this.WaitForConnectionsToStop();

                // write all messages we have left in the queue
                this.WriteStoredMessages();                
            }
            catch (Exception ex)
            {
                // Shutdown errors are reported but not rethrown. The finally block still closes
                // the trace file and the server.
                ProcessError(ex.ToString());
            }
            finally
            {
                _traceConfig.Cleanup();                
            }
        }

        // ---------------------------------------------------------
        // private methods
        // ---------------------------------------------------------

        private void StartServer()  // throws Exception
        {
            _stopped = false;
            _processed = true;

            _traceConfig.TcpServer.ConnHandler += this.OnConnected;
            _traceConfig.TcpServer.Start();
        }

        private void StopServer()  // throws Exception
        {
            // Serve loops see this at their next stop check, which is at most every
            // StopCheckInterval milliseconds.
            _stopped = true;            
            _traceConfig.TcpServer.Stop();
        }

        private void RegisterStopEvent(EventWaitHandle stopEvent)
        {
            lock (_stopEvents)
            {
                _stopEvents.Add(stopEvent);
            }
        }

        /// <summary>
        /// The lock is held while waiting. This cannot deadlock because OnConnected sets its event
        /// before it takes the lock to remove it.
        /// </summary>
        private void WaitForConnectionsToStop()
        {
            lock (_stopEvents)
            {                
                foreach (WaitHandle stopEvent in _stopEvents)
                {
                    stopEvent.WaitOne();
                }
            }            
        }

        private void TraceInitializationErrors()
        {
            if (_traceConfig.TraceFile.InitializationErrorsOccurred)
            {
                foreach (string error in _traceConfig.TraceFile.InitializationErrors)
                {
                    this.ProcessError(error);
                    this.ProcessTraceRequest(CreateErrorTrace(error));
                }
            }
        }

        private bool IsStopped()
        {
            return _stopped;
        }

        private void OnConnected(object sender, TcpServerEventArgs e)
        {
            // One event per connection. EndProcessing waits on it to know this connection has
            // finished.
            ManualResetEvent stopEvent = new ManualResetEvent(false);

            try
            {
                this.RegisterStopEvent(stopEvent);

                TraceServer traceServer = new TraceServer((Socket) e.Connection, _stopCheckInterval, _traceConfig.MessageReceiveTimeout);

                // The IsStopped delegate is polled by the server loop, which returns once
                // StopServer sets _stopped.
                traceServer.Serve(new TraceProtocolMessageConsumer(this.ProcessRequest), new IsTrue(IsStopped));
            }
            catch (ProtocolConnClosedException)
            {
                // When the trace server stops, occasionally we end up with
                // a terminated protocol connection here.
            }
            catch (Exception ex)
            {
                this.ProcessError(ex.ToString());                
            }
            finally
            {
                // Set runs before the lock is taken so that a WaitForConnectionsToStop already
                // holding the lock is released. The event is closed only after it leaves the list.
                stopEvent.Set();

                lock (_stopEvents)
                {
                    _stopEvents.Remove(stopEvent);
                }

                stopEvent.Close();
            }
        }

        /// <summary>
        /// Returns false for unknown commands. TraceServer's message overload ignores the result,
        /// so unknown messages are simply dropped.
        /// </summary>
        private bool ProcessRequest(TelviniaTraceMessage msg, TelviniaTraceProtocolConnection conn)
        {            
            switch (msg.Command)
            {
                case TelviniaTraceCommand.TraceRequestCommand:
                    // The as-cast yields null on a type mismatch, and ProcessTraceRequest then
                    // ignores the message.
                    this.ProcessTraceRequest(msg as TelviniaTraceRequest);
                    break;

                case TelviniaTraceCommand.TraceFileCopyRequestCommand:
                    this.ProcessTraceFileCopyRequest(msg as TelviniaTraceFileCopyRequest, conn);
                    break;

                default:
                    return false;
            }
    
            return true;
        }

        private void ProcessTraceRequest(TelviniaTraceRequest req)
        {
            if (req != null)
            {
                try
                {                        
                    this.StoreTraceRequest(req);
                }
                catch (Exception ex)
                {
                    this.ProcessError(ex.ToString());                            
                }
                finally
                {
                    // The event is signalled even when storing failed, so a waiter is never left
                    // blocked.
                    SignalEvent(_traceRequestEvent);
                }
            }
        }

        private void ProcessTraceFileCopyRequest(TelviniaTraceFileCopyRequest req, TelviniaTraceProtocolConnection conn)
        {
            if (req != null && conn != null)
            {
                bool copied = false;                

                try
                {
                    // Buffered traces are flushed first so the copy holds everything received
                    // before the request.
                    this.WriteStoredMessages();
                    this.CopyTraceFile(req.FileSavePath);
                    copied = true;
                }
                catch (Exception ex)
                {
                    this.ProcessError(ex.ToString());                            
                }
                finally
                {
                    // A response is always sent, with false if the flush or copy failed.
                    conn.Write(new TelviniaTraceFileCopyResponse(copied));
                    SignalEvent(_traceFileCopyRequestEvent);
                }
            }
        }

        private void StoreTraceRequest(TelviniaTraceRequest req)
        {
            lock (_traceList)
            {
                _traceList.Add(req);

                // Every add made while the count is still above the threshold starts another
                // thread. Later threads may find the buffer already emptied and do nothing.
                if (_traceList.Count > _storageCount)
                {
                    Thread thread = new Thread(new ThreadStart(this.WriteStoredMessages));
                    thread.Start();
                }
            } 
        }

        private List<TelviniaTraceRequest> GetTracesToWrite()
        {
            List<TelviniaTraceRequest> traceList;

            lock (_traceList)
            {
                // The buffer is snapshotted and cleared under the lock, so disk writes happen
                // outside it and receiving connections are not held up by I/O.
                traceList = new List<TelviniaTraceRequest>(_traceList);
                _traceList.Clear();
            }

            return traceList;
        }

        private void CopyTraceFile(string fileSavePath)
        {
            // copies stay in the trace file's folder
            string folder = Path.GetFullPath(Path.GetDirectoryName(_traceConfig.TraceFile.FilePath)) + Path.DirectorySeparatorChar;

            // Both paths are made absolute, and a separator is appended so a sibling such as
            // "logs2" does not pass as "logs". The comparison is ordinal, so a path differing only
            // in letter case is rejected.
            if (!Path.GetFullPath(fileSavePath).StartsWith(folder, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException(fileSavePath);
            }

            lock (_traceFileLock)
            {
                // Overwrites any existing copy. The shared lock keeps the copy from being taken in
                // the middle of a batch write.
                File.Copy(_traceConfig.TraceFile.FilePath, fileSavePath, true);
            }
        }

        private void WriteStoredMessages()
        {
            List<TelviniaTraceRequest> traceList = this.GetTracesToWrite();

            if (traceList.Count > 0)
            {
                // Each batch is sorted on its own, so order holds within a batch but not across
                // concurrent flushes.
                Algorithm.InsertSort<TelviniaTraceRequest>(traceList);
                this.WriteTraceEntries(traceList);
            }
        }

        private void WriteTraceEntries(IList<TelviniaTraceRequest> reqs)
        {
            lock (_traceFileLock)
            {
                for (int i = 0; i < reqs.Count; i++)
                {
                    try
                    {
                        // A failed entry is reported and skipped, and the rest of the batch is
                        // still written.
                        this.WriteTraceEntry(reqs[i]);
                    }
                    catch (Exception ex)
                    {
                        ProcessError(ex.ToString());                        
                    }
                }
            }
        }

        private void WriteTraceEntry(TelviniaTraceRequest trace)
        {            
            if (!trace.NeedsStripping)
            {
                _traceConfig.TraceFile.Write(TelviniaTraceProtocol.Protocol.Serialize(trace));
            }
            else
            {
                // Requests flagged for stripping are serialized from the copy that
                // StripSensitiveData returns.
                _traceConfig.TraceFile.Write(TelviniaTraceProtocol.Protocol.Serialize(trace.StripSensitiveData()));
            }
        }

        private void ProcessError(string error)
        {
            if (_errorProcessor != null)
            {
                _errorProcessor(error);
            }
        }

        private static void SignalEvent(EventWaitHandle e)
        {
            if (e != null)
            {
                e.Set();
            }
        }


        private static TelviniaTraceRequest CreateErrorTrace(string error)
        {
            // Error traces are logged at error level under the trace server's own component id.
            return new TelviniaTraceRequest(TelviniaTraceLevel.ErrorLevel, ComponentId.TraceServer, error, Encoding.UTF8, "");
        }
    }
}
