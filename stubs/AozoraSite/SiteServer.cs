// Stand-in for the Aozora Bunko site (www.aozora.gr.jp), which is out of reach here. A client uses
// it as its HTTP proxy: a GET for any address is answered with the file at that address's path under
// the site/ folder beside this program, and 404 where there is none.
// Start: mono AozoraSite.exe [port] (8089 by default), then start the program with
// http_proxy=http://127.0.0.1:PORT/.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace AozoraSite;

public static class SiteServer
{
    /// <summary>Starts serving the site/ folder on the given port; stop it with the listener's Stop.</summary>
    public static HttpListener Start(int port)
    {
        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
        // A proxy request names the site's host, not this one, so the prefix takes any host.
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://*:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                Answer(context, root);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext context, string root)
    {
        var response = context.Response;
        try
        {
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            if (context.Request.HttpMethod != "GET" || !path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(path);
            response.ContentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".html" or ".htm" => "text/html",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".css" => "text/css",
                _ => "application/octet-stream",
            };
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        finally
        {
            response.Close();
        }
    }

    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
        Start(port);
        Console.WriteLine($"Aozora Bunko stand-in: http_proxy=http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }
}
