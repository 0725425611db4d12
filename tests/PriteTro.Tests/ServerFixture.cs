// Starts the stand-in Mirirel server (stubs/Server, built with the tests) on a free loopback port and stops it at the end.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PriteTro.Tests
{
    /// <summary>
    /// Owns one server process for the life of the fixture; Url is fixed at construction, and Log
    /// gathers both of the process's output streams.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();

        public string Url { get; }

        /// <summary>
        /// xUnit needs a public parameterless constructor for IClassFixture; it uses the default
        /// feed and a free port.
        /// </summary>
        public ServerFixture() : this(null) { }

        // data: a feed file of the server's data folder in place of feed.json; port 0: a free one
        internal ServerFixture(string data, int port = 0)
        {
            // Binding to port 0 makes the OS pick a free port, which is read and released again
            // for the server to take.
            if (port == 0)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            Url = $"http://127.0.0.1:{port}/";
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(ServerDll());
            psi.ArgumentList.Add("--urls");
            // The server is given the URL without its trailing slash.
            psi.ArgumentList.Add(Url.TrimEnd('/'));
            // The feed file is looked up in the data folder next to the server's dll.
            if (data != null) { psi.ArgumentList.Add("--data"); psi.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(ServerDll()), "data", data)); }
            process = Process.Start(psi);
            // Output handlers can run on other threads, so every access to the builder takes its
            // lock.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Polls the server-info address every 200 ms for up to 30 s and returns on the first
            // success; it stops early if the process exits, then kills the process and throws with
            // the collected log.
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && !process.HasExited; Thread.Sleep(200))
                try { if (http.GetAsync(Url + "mobileservice/datafeed.xml?m=server-info").Result.IsSuccessStatusCode) return; } catch { }
            Dispose();
            throw new InvalidOperationException("the stand-in server did not start: " + Log);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        // the requests the server has answered so far (after a second for those on their way)
        public int Requests()
        {
            Thread.Sleep(1000);
            // The count relies on the server logging one line per request that begins with the
            // HTTP method.
            lock (log) return log.ToString().Split('\n').Count(l => l.StartsWith("GET") || l.StartsWith("POST"));
        }

        // built beside the tests: stubs/Server/bin/<configuration>/<framework>/
        static string ServerDll()
        {
            // The test output folder ends in configuration and framework, e.g. bin/Debug/net6.0,
            // so dir.Parent.Name and dir.Name pick the matching server build folder while the loop
            // walks up each ancestor.
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            for (var d = dir; d != null; d = d.Parent)
            {
                var dll = Path.Combine(d.FullName, "stubs", "Server", "bin", dir.Parent.Name, dir.Name, "MirirelStandIn.dll");
                if (File.Exists(dll)) return dll;
            }
            throw new FileNotFoundException("the stand-in server is not built (stubs/Server)");
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes; errors are ignored so Dispose also works after
            // a failed start at 240.
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } } catch { }
            process.Dispose();
        }
    }
}
