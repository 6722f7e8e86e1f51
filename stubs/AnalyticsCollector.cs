// Stand-in for the analytics collector, the web service that AnalyticsSender.SendEvent posts event
// batches to. An HttpListener on 127.0.0.1 answers every request with 200 and keeps the bodies it
// received. Point the AnalyticsUrl user setting at its Url.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

internal sealed class AnalyticsCollector
{
    private readonly HttpListener listener = new HttpListener();
    private readonly List<byte[]> received = new List<byte[]>();
    private readonly string url;

    /// <summary>
    /// Starts listening on 127.0.0.1 at the given port, or at a free one when port is 0.
    /// </summary>
    public AnalyticsCollector(int port)
    {
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string prefix = "http://127.0.0.1:" + port + "/";
        url = prefix + "record_batch_events";
        listener.Prefixes.Add(prefix);
        listener.Start();
        listener.BeginGetContext(OnContext, null);
    }

    /// <summary>
    /// The URL to post to.
    /// </summary>
    public string Url
    {
        get { return url; }
    }

    /// <summary>
    /// The bodies received so far, in order of arrival.
    /// </summary>
    public byte[][] Received
    {
        get
        {
            lock (received)
            {
                return received.ToArray();
            }
        }
    }

    public void Stop()
    {
        listener.Close();
    }

    private void OnContext(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(result);
            listener.BeginGetContext(OnContext, null);
        }
        catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            // Stop closed the listener.
            return;
        }

        MemoryStream body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        lock (received)
        {
            received.Add(body.ToArray());
        }
        context.Response.StatusCode = 200;
        context.Response.Close();
    }
}
