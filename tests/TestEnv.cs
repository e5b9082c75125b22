/*
 * Builds the scratch environment the trace service tests run in, and the helpers they share. Root
 * is made once, under the temp folder, and making it points SCS_CONFIG_FILE into Root's config
 * folder, so anything that reads that variable resolves paths against this root. Tests then write
 * config files into fresh subfolders, talk to a service over loopback sockets with serialized
 * trace frames, read the trace file back through CircularFile, and poll with WaitFor until
 * asynchronous work shows up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calbevex.EDL;
using Calbevex.EDL.Trace;
using Calbevex.Software.Cdnlib.IO;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    internal static class TestEnv
    {
        // The service's logs lie beside the folder of SCS_CONFIG_FILE, read once: tests that
        // reach TraceServiceInstaller touch Root first.
        public static readonly string Root = MakeRoot();

        private static string MakeRoot()
        {
            // The GUID in the folder name keeps repeated or parallel runs from sharing a root.
            string root = Path.Combine(Path.GetTempPath(), "trace-tests-" + Guid.NewGuid().ToString("N"));

            foreach (string folder in new[] { "config", "logs", "install" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }

            // Only the variable is set; no file is written at that path here.
            Environment.SetEnvironmentVariable("SCS_CONFIG_FILE", Path.Combine(root, "config", "scs.cfg"));
            return root;
        }

        public static string NewDir()
        {
            // Every call gives a new GUID-named folder under Root, so tests never share files.
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string ConfigFile(string dir, params string[] lines)
        {
            // Always writes dir/scs.cfg, replacing an earlier one in the same folder; each
            // argument becomes one Name=Value line.
            string path = Path.Combine(dir, "scs.cfg");
            File.WriteAllLines(path, lines);
            return path;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port, which is read back and released
            // for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Socket Connect(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        /// <summary>
        /// Traces compare by their creation time, and the pause separates those times for traces
        /// made one after another.
        /// </summary>
        public static TelviniaTraceRequest Trace(string message, string sensitiveData = "")
        {
            Thread.Sleep(2);   // each trace its own time stamp
            return new TelviniaTraceRequest(TelviniaTraceLevel.ErrorLevel, ComponentId.TraceServer, message, Encoding.UTF8, sensitiveData);
        }

        public static void Send(Socket socket, TelviniaTraceMessage message)
        {
            // The whole frame (command byte, network-order length, payload) goes out in one Send
            // call.
            socket.Send(TelviniaTraceProtocol.Protocol.Serialize(message));
        }

        // the entries of a circular file, oldest first, as text
        public static List<string> Entries(string path)
        {
            List<string> entries = new List<string>();

            // Without exclusive access the file is opened sharing read, write and delete, so it
            // can be read while another handle holds it; a damaged entry makes MoveNext throw
            // instead of ending the loop.
            using (CircularFile file = CircularFile.Open(path, FileAccess.Read, false))
            {
                CircularFile.Iterator i = file.Read();

                while (i.MoveNext())
                {
                    entries.Add(Encoding.UTF8.GetString(i.Current));
                }
            }

            return entries;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is checked before any sleep, so one already true returns at once;
            // otherwise it is polled every 20 ms and the test fails after 10 seconds.
            Stopwatch clock = Stopwatch.StartNew();

            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
