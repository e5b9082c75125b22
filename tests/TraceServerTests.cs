/*
 * Drives TraceServer directly on an accepted loopback socket, with no processor behind it. Byte
 * mode must split a single received buffer back into the frames the protocol serialized. It must
 * also reject an impossible length header and give up on a message whose body never arrives. Each
 * test pairs a stop predicate with a timeout so that a server which never returns cannot hang the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calbevex.EDL.Trace;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    public class TraceServerTests
    {
        // a connected client and the server's end of it
        private static Socket Accept(out Socket client)
        {
            // Port 0 lets the system pick a free port. The listener is stopped once one socket is
            // accepted, and the accepted socket stays open.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = TestEnv.Connect(((IPEndPoint) listener.LocalEndpoint).Port);
            Socket served = listener.AcceptSocket();
            listener.Stop();
            return served;
        }

        [Fact]
        public void ByteModeHandsEachFrameToTheConsumerAndReturnsOnceStopped()
        {
            Socket client;
            Socket served = Accept(out client);

            List<byte[]> frames = new List<byte[]>();
            ManualResetEvent stop = new ManualResetEvent(false);
            AutoResetEvent consumed = new AutoResetEvent(false);
            // Serve runs on its own thread because it blocks until the stop predicate, polled at
            // the 100 ms interval, turns true.
            Thread thread = new Thread(() => new TraceServer(served, 100, 10000).Serve(
                new TraceProtocolByteConsumer(frame => { lock (frames) { frames.Add(frame); } return true; }),
                () => stop.WaitOne(0),
                consumed));
            thread.Start();

            byte[] first = TelviniaTraceProtocol.Protocol.Serialize(TestEnv.Trace("first"));
            byte[] second = TelviniaTraceProtocol.Protocol.Serialize(new TelviniaTraceFileCopyRequest("/tmp/copy.trc"));
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            // Both frames go out in one Send, so the server gets them as one stream and has to
            // find the boundary between them itself.
            client.Send(both);

            TestEnv.WaitFor(() => { lock (frames) { return frames.Count == 2; } });
            Assert.Equal(first, frames[0]);
            Assert.Equal(second, frames[1]);
            // The event passed to Serve is set once a frame has been consumed.
            Assert.True(consumed.WaitOne(0));

            stop.Set();
            Assert.True(thread.Join(10000));
            client.Close();
        }

        [Fact]
        public void ByteModeRefusesALengthBeyondAnyMessage()
        {
            Socket client;
            Socket served = Accept(out client);
            Stopwatch clock = Stopwatch.StartNew();

            // The header announces a length that the test name says no message can have. Serve
            // must throw InvalidDataException instead of waiting for that many bytes. The 5 s
            // predicate only ends the loop if it does not throw.
            client.Send(new byte[] { 1, 0x7F, 0xFF, 0xFF, 0xFF });

            Assert.Throws<InvalidDataException>(() => new TraceServer(served, 100, 10000).Serve(
                new TraceProtocolByteConsumer(frame => true), () => clock.ElapsedMilliseconds > 5000));
            client.Close();
        }

        [Fact]
        public void AMessageLeftUnfinishedTimesOutAfterTheMessageReceiveTimeout()
        {
            Socket client;
            Socket served = Accept(out client);
            Stopwatch clock = Stopwatch.StartNew();

            // Only a header is sent and its body never follows. The stop predicate always returns
            // false, so only the 500 ms message receive timeout can end Serve, and the elapsed
            // time must fall between 400 and 5000 ms.
            client.Send(new byte[] { 1, 0, 0, 0, 10 });

            Assert.Throws<TimeoutException>(() => new TraceServer(served, 100, 500).Serve(
                new TraceProtocolMessageConsumer((message, conn) => true), () => false));
            Assert.InRange(clock.ElapsedMilliseconds, 400, 5000);
            client.Close();
        }
    }
}
