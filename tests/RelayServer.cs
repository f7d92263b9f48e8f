// Starts the relay stand-in (stubs/relay, from its build) on a free loopback port for a test.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolsaVan.Tests
{
    /// <summary>
    /// Runs the relay program from its build output as a child dotnet process on a free loopback
    /// port, and kills it on Dispose.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        private readonly Process process;

        public RelayServer()
        {
            Port = FreePort();
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));   // tests/bin/<configuration>/net48
            // The tests run from tests/bin/<configuration>/net48. Four Parent steps reach the
            // folder that holds tests and stubs, and output.Parent.Name picks the relay build of
            // the same configuration.
            string relay = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "stubs", "relay", "bin", output.Parent.Name, "net10.0", "SolsaVanRelay.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + relay + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Tries a TCP connect every 100 ms. If the process exits, or 30 s pass without an
            // answer, it throws.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!Answers())
            {
                if (DateTime.UtcNow > until || process.HasExited) throw new InvalidOperationException("the relay stand-in did not start: " + relay);
                Thread.Sleep(100);
            }
        }

        public int Port { get; private set; }
        public string Url { get { return "ws://127.0.0.1:" + Port + "/ws"; } }

        public static int FreePort()
        {
            // Binding port 0 makes the OS pick an unused port, which is read back and released.
            // RemoteTests also uses this to get a port with no listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kills the relay only if it is still running; Dispose then frees the process handle.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }

        private bool Answers()
        {
            try { using (var client = new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
