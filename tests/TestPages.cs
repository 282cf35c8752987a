/*
 * Serves plain-text pages on a free loopback port from one background thread. It records each
 * request's path and query in arrival order for the window tests to compare. Dispose closes the
 * listener, which ends that thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// A page server on 127.0.0.1 for the window tests: each page's body names the path it was asked
/// for, and every request path is recorded.
/// </summary>
internal sealed class TestPages : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly List<string> requests = new List<string>();

    internal TestPages()
    {
        // The port is found free first, then bound by HttpListener, so Endpoint carries the real
        // number.
        Port = FreePort();
        Endpoint = "http://127.0.0.1:" + Port + "/";
        listener.Prefixes.Add(Endpoint);
        listener.Start();
        Thread thread = new Thread(Serve);
        thread.IsBackground = true;
        thread.Start();
    }

    internal int Port { get; private set; }

    internal string Endpoint { get; private set; }

    internal string[] Requests
    {
        get
        {
            // Returns a snapshot copy, so callers can index it while the serving thread keeps
            // appending.
            lock (requests)
            {
                return requests.ToArray();
            }
        }
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick an unused port. Stopping the probe releases it for the
        // caller to bind.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Closing the listener makes the blocked GetContext throw, which returns Serve and ends
        // its thread.
        listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch
            {
                return;
            }
            lock (requests)
            {
                // The query is recorded, for example /?wt=abc. The body below names only the path,
                // without the query.
                requests.Add(context.Request.Url.PathAndQuery);
            }
            byte[] body = Encoding.UTF8.GetBytes("页面 " + context.Request.Url.AbsolutePath);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
