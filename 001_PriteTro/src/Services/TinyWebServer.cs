/*
 * Serves files from a fixed folder over HTTP on the loopback address. Start finds a free port by
 * binding a TcpListener to port 0 and releasing it, then opens an HttpListener on that port and
 * runs the request loop in the background; later calls return the same Host. The loop resolves
 * each URL path under the root and streams the file with a content type chosen by its extension.
 * Anything else gets 404, or 500 on an error.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PriteTro.Data;

namespace PriteTro.Services
{
    // A tiny static file server on the loopback over BaseFolder/WTXBlobz/TEST (unpacked SCORM packages, debug only).
    public static class TinyWebServer
    {
        static HttpListener listener;

        public static string Host { get; private set; }

        static string Root => Path.Combine(Storage.BaseFolder, Folders.WTXBlobz.ToString(), "TEST");

        public static string Start()
        {
            if (listener != null) return Host;
            // Port 0 lets the system choose a free port; the probe is stopped before the
            // HttpListener takes that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = $"http://127.0.0.1:{port}";
            listener = new HttpListener();
            listener.Prefixes.Add(Host + "/");
            listener.Start();
            _ = Task.Run(serve);
            Logger.Get?.WriteLine("Web server started at " + Host);
            return Host;
        }

        static async Task serve()
        {
            while (listener?.IsListening == true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { break; }
                try
                {
                    // The trailing separator makes the prefix test fail for sibling folders whose
                    // names merely begin with the root's name, and any path that resolves outside
                    // the root gets 404.
                    var root = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
                    var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/')));
                    if (file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file))
                    {
                        ctx.Response.ContentType = mime(Path.GetExtension(file));
                        using (var fs = File.OpenRead(file)) await fs.CopyToAsync(ctx.Response.OutputStream);
                    }
                    else ctx.Response.StatusCode = 404;
                }
                catch (Exception) { try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { } }
                ctx.Response.Close();
            }
        }

        static string mime(string ext) => ext.ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html", ".js" => "text/javascript", ".css" => "text/css", ".json" => "application/json",
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".svg" => "image/svg+xml",
            ".xml" => "text/xml", _ => "application/octet-stream"
        };
    }
}
