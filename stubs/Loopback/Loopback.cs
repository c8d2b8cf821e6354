// Part of the stand-in servers (stubs/BoxSync, stubs/GData): answers, on a free loopback port,
// the requests that the project sends to a real server's address.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal class Loopback : IWebRequestCreate
{
    private readonly string target;

    private Loopback(string target) { this.target = target; }

    public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(target + uri.PathAndQuery); }

    /// <summary>
    /// Requests made to addresses under serverPrefix go to a listener on 127.0.0.1, each answered
    /// on the thread pool.
    /// </summary>
    public static HttpListener Listen(string serverPrefix, Action<HttpListenerContext> answer)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        WebRequest.RegisterPrefix(serverPrefix, new Loopback("http://127.0.0.1:" + port));
        new Thread(() =>
        {
            while (true) ThreadPool.QueueUserWorkItem(c => answer((HttpListenerContext)c), listener.GetContext());
        }) { IsBackground = true }.Start();
        return listener;
    }
}
