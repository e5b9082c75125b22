/*
 * Runs the service class the way the service host does, calling its non-public OnStart and OnStop
 * through reflection with command-line style arguments. The tests check that a started service
 * listens on the given address and holds its trace file exclusively. After stop, the file and port
 * must be released. A failed start must rethrow its exception and write it to the service log
 * under TestEnv.Root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    public class TraceServiceTests
    {
        /// <summary>
        /// The service type is looked up by name, so the tests reach it without a compile-time
        /// reference to it.
        /// </summary>
        private static readonly Type ServiceType = typeof(TraceProcessor).Assembly.GetType("Calbevex.EDL.TraceService.TraceService");

        private readonly string _dir = TestEnv.NewDir();

        // as mono-service calls the service's protected OnStart and OnStop
        private static void Call(object service, string method, params object[] args)
        {
            try
            {
                ServiceType.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the method throws. Rethrowing the inner exception lets
                // Assert.Throws see the real exception type.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void StartsListeningOnTheTracingAddressAndClosesTheTraceFileAtStop()
        {
            int port = TestEnv.FreePort();
            string traceFile = Path.Combine(_dir, "trace.trc");
            string config = TestEnv.ConfigFile(_dir, "TraceFile=" + traceFile, "TraceFileSize=4096");
            object service = Activator.CreateInstance(ServiceType);

            Call(service, "OnStart", new object[] { new[] { "-config", config, "-address", "127.0.0.1:" + port } });
            TestEnv.Connect(port).Close();
            // While the service runs, it keeps the trace file open, so a request for exclusive
            // access fails with IOException.
            Assert.Throws<IOException>(() => File.Open(traceFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
            Call(service, "OnStop");

            File.Open(traceFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            // After OnStop the listener is gone, so a new connection is refused.
            Assert.Throws<SocketException>(() => TestEnv.Connect(port));
        }

        [Fact]
        public void AMissingTraceFolderOrATakenPortStopsTheStartWithItsErrorInTheServiceLog()
        {
            string missing = Path.Combine(_dir, "missing");
            string config = TestEnv.ConfigFile(_dir, "TraceFile=" + Path.Combine(missing, "trace.trc"), "TraceServerPort=" + TestEnv.FreePort());

            Assert.Throws<DirectoryNotFoundException>(() => Call(Activator.CreateInstance(ServiceType), "OnStart", new object[] { new[] { "-config", config } }));
            // The log entry carries the exception type and the missing folder's path.
            Assert.Contains("DirectoryNotFoundException: " + missing, File.ReadAllText(Path.Combine(TestEnv.Root, "logs", "TraceServiceLog.txt")));

            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            // This config sets no TraceServerPort. The -address argument supplies the
            // already-taken endpoint instead.
            config = TestEnv.ConfigFile(_dir, "TraceFile=" + Path.Combine(_dir, "trace.trc"), "TraceFileSize=4096");

            Assert.Throws<SocketException>(() => Call(Activator.CreateInstance(ServiceType), "OnStart", new object[] { new[] { "-config", config, "-address", taken.LocalEndpoint.ToString() } }));
            Assert.Contains("SocketException", File.ReadAllText(Path.Combine(TestEnv.Root, "logs", "TraceServiceLog.txt")));
            taken.Stop();
        }
    }
}
