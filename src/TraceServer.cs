/*
 * Reads trace protocol traffic from one client socket until a stop predicate returns true. Byte
 * mode reads each frame itself, as one command byte, four length bytes and a payload, and hands
 * the rebuilt frame to a byte consumer. Message mode lets a protocol connection parse messages and
 * hands each one, with the connection, to a message consumer. Both modes set an optional event
 * after consumption and return quietly when the reader raises ThreadBlockStoppedException.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Calbevex.Software.Cdnlib;
using Calbevex.Software.Cdnlib.Net;
using Calbevex.Software.Cdnlib.IO;
using Calbevex.Software.Cdnlib.Util;
using Calbevex.Software.Cdnlib.Util.Delegates;
using Calbevex.Software.Cdnlib.Protocol;
using Calbevex.EDL.Trace;
using Calbevex.EDL.Configuration;

namespace Calbevex.EDL.TraceService
{
    //*****************************
    //*    TraceServer            *
    //*****************************
    //* Handles traces received   * 
    //* from client components    *
    //* and passes them on for    *            
    //* storage                   *
    //*****************************
    public class TraceServer
    {
        // no message is larger than a trace file of the default size
        private const int MaxMessageLength = TraceFile.DefaultFileSize;

        private Socket _socket;
        private int _messageReceiveTimeout;
        /// <summary>
        /// The stop check defaults to 1000 ms unless the three-argument constructor overrides it.
        /// </summary>
        private int _stopCheckInterval = 1000;

        public TraceServer(Socket socket, int messageReceiveTimeout)
        {
            _socket = socket;
            _messageReceiveTimeout = messageReceiveTimeout;
        }

        public TraceServer(Socket socket, int stopCheckInterval, int messageReceiveTimeout)
            : this(socket, messageReceiveTimeout)
        {
            _stopCheckInterval = stopCheckInterval;
        }       

        public int StopCheckInterval
        {
            get { return _stopCheckInterval; }
        }          

        public void Serve(TraceProtocolByteConsumer consumer, IsTrue isStopped)
        {
            this.Serve(consumer, isStopped, null);
        }

        public void Serve(TraceProtocolMessageConsumer consumer, IsTrue isStopped)
        {
            this.Serve(consumer, isStopped, null);
        }

        public void Serve(TraceProtocolByteConsumer consumer, IsTrue isStopped, EventWaitHandle consumedEvent)
        {
            using (TelviniaNetworkReader telviniaSocket = new TelviniaNetworkReader(_socket))
            {
                telviniaSocket.IsStopped = isStopped;
                telviniaSocket.StopCheckInterval = _stopCheckInterval;

                while (!isStopped())
                {
                    using (MemoryStream msg = new MemoryStream())
                    {
                        using (TelviniaBinaryWriter writer = new TelviniaBinaryWriter(msg))
                        {
                            try
                            {
                                byte command = telviniaSocket.ReadByte();
                                byte[] len = telviniaSocket.ReadBytes(4);
                                int length = Transform.ToInt(len, 0);

                                // A negative length, or one above 104857600, throws
                                // InvalidDataException. That exception is not caught here, so it
                                // ends Serve and reaches the caller.
                                if (length < 0 || length > MaxMessageLength)
                                {
                                    throw new InvalidDataException(string.Format(TraceServiceRes.MessageLengthOutOfRangeErrorFmt, length, MaxMessageLength));
                                }

                                // The command and the original length bytes are written back ahead
                                // of the payload, so the consumer sees the whole frame as sent.
                                writer.Write(command);
                                writer.Write(len);
                                writer.Write(telviniaSocket.ReadBytes(length));

                                // The event is set only when the consumer reports that it accepted
                                // the frame.
                                if (consumer(msg.ToArray()))
                                {
                                    if (consumedEvent != null)
                                    {
                                        consumedEvent.Set();
                                    }
                                }
                            }
                            catch (ThreadBlockStoppedException)
                            {
                                // Returning disposes the reader through the enclosing using
                                // blocks.
                                return;
                            }
                        }
                    }
                }
            }
        }

        public void Serve(TraceProtocolMessageConsumer consumer, IsTrue isStopped, EventWaitHandle consumedEvent)
        {
            TelviniaTraceProtocolConnection conn = new TelviniaTraceProtocolConnection(_socket, isStopped, _stopCheckInterval, _messageReceiveTimeout);

            conn.MessageStartTimeout = -1;

            conn.MessageReceiveTimeout = _messageReceiveTimeout;
            
            while (!isStopped())
            {
                try
                {
                    // The consumer's result is ignored, and the event is set after every message.
                    // Exceptions other than ThreadBlockStoppedException leave the loop and reach
                    // the caller.
                    consumer(conn.Read(), conn);                    

                    if (consumedEvent != null)
                    {
                        consumedEvent.Set();
                    }
                }
                catch (ThreadBlockStoppedException)
                {
                    break;
                }
            }
        }
    }

}
