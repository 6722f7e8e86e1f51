// Plays the application's part on the stand-ins in stubs/: a viewer and a sharer session on
// loopback, the sharer's screen encoded and sent as RTP, a key-frame request, a cursor change and
// the analytics events reaching the stand-in collector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using AppSharingClasses;
using FBProtocol;

/// <summary>
/// Main runs the steps in order on its own thread. Each Wait that runs out of time throws a
/// TimeoutException out of Main, so reaching the final return of 0 means every waited-for event
/// arrived.
/// </summary>
public static class Program
{
    /// <summary>
    /// Listener for one side of the connection. It prints each callback with its side's name and
    /// signals the events Main waits on. It also counts RTP packets and bytes, and on the sharer
    /// side it answers decoder feedback with a key frame.
    /// </summary>
    private class PrintingListener : ConnectionListener
    {
        private readonly string name;
        public readonly ManualResetEvent Opened = new ManualResetEvent(false);
        public readonly ManualResetEvent CursorReceived = new ManualResetEvent(false);
        /// <summary>
        /// Must be set before any DecoderFeedback message arrives. Main assigns it right after
        /// building the encoder and before the viewer asks for a key frame.
        /// </summary>
        public VideoEncoder Encoder;
        /// <summary>
        /// Packets and Bytes are updated with Interlocked in OnReadRTPPacket while Main reads them
        /// in its polling loop.
        /// </summary>
        public int Packets;
        public long Bytes;

        /// <summary>
        /// The viewer passes listenForTunnel true and then calls StartListening. The sharer passes
        /// false and calls Connect instead.
        /// </summary>
        public PrintingListener(string name, SessionClient connection, bool listenForTunnel) : base(connection, listenForTunnel)
        {
            this.name = name;
            Tunnel = new TunnelSession();
        }

        public override void OnIncomingTunnel()
        {
            Console.WriteLine(name + ": incoming tunnel");
        }

        public override void OnConnectionOpened(SessionClient connection)
        {
            // The base call runs before the print and Opened.Set(), so Main only continues once
            // the base handling of the open is done.
            base.OnConnectionOpened(connection);
            Console.WriteLine(name + ": connection opened, tunnel session attached: " + (Tunnel.Session == connection));
            Opened.Set();
        }

        public override void OnConnectionReceivedMessage(SessionClient connection, ControlMessage message)
        {
            Console.WriteLine(name + ": received control message " + message.MessageType);
            // Only DecoderFeedback and CursorImageUpdate trigger an action; every other message
            // type is only printed.
            if (message.MessageType == MessageTypeId.DecoderFeedback)
            {
                Console.WriteLine(name + ": decoder feedback request type " + message.GetDecoderFeedback().GetRequestType() + ", asking the encoder for a key frame");
                Encoder.RequestKeyFrame();
            }
            else if (message.MessageType == MessageTypeId.CursorImageUpdate)
            {
                CursorReceived.Set();
            }
        }

        /// <summary>
        /// Main's polling loop stops early once at least one packet has arrived here.
        /// </summary>
        public override void OnReadRTPPacket(byte[] data)
        {
            Interlocked.Increment(ref Packets);
            Interlocked.Add(ref Bytes, data.Length);
        }
    }

    /// <summary>
    /// Forwards each cursor change as an empty CursorImageUpdate over the sharer's session. The
    /// mask and colour bytes are only printed, never sent.
    /// </summary>
    private class CursorSink : ICursorSink
    {
        public SessionClient Sharer;

        public void CursorChanged(byte[] mask, byte[] color, Size size, Point hotspot)
        {
            Console.WriteLine("sharer: cursor changed, " + size.Width + "x" + size.Height + " hotspot " + hotspot + ", " + mask.Length + " mask bytes, " + (color == null ? "monochrome" : color.Length + " colour bytes") + "; sending CursorImageUpdate");
            Sharer.SendMessage(MessageFactory.CreateControlMessage(new CursorImageUpdateMessage()));
        }
    }

    /// <summary>
    /// Done is set on both outcomes, so Main stops waiting either way. Succeeded becomes true only
    /// on success.
    /// </summary>
    private class Observer : IAnalyticsObserver
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public bool Succeeded;

        public void AnalyticsRequestSuccessful()
        {
            Succeeded = true;
            Done.Set();
        }

        public void AnalyticsRequestFailed()
        {
            Done.Set();
        }
    }

    /// <summary>
    /// Blocks up to 10000 ms, then throws a TimeoutException whose message names the step that did
    /// not happen.
    /// </summary>
    private static void Wait(WaitHandle handle, string what)
    {
        if (!handle.WaitOne(10000))
        {
            throw new TimeoutException(what);
        }
    }

    public static int Main()
    {
        AnalyticsCollector collector = new AnalyticsCollector(0);
        // AnalyticsSender posts to this AnalyticsUrl setting, so the analytics batches go to the
        // collector.
        AppSharingSettings.Properties.Settings.Default.AnalyticsUrl = collector.Url;
        Observer observer = new Observer();
        AnalyticsReporter.Instance.Observer = observer;
        Console.WriteLine("analytics collector at " + collector.Url);
        ConnectionDispatcher.LogMessageReceived += (sender, e) => DiagnosticLog.Write(e.Message);

        // Binding to port 0 lets the system pick a free loopback port. The port is read, the
        // listener released, and the number stored in APPSHARING_TUNNEL_PORT before any session is
        // created; the sharer connects to that same port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("APPSHARING_TUNNEL_PORT", port.ToString());

        SessionClient viewer = new SessionClient();
        PrintingListener viewerSide = new PrintingListener("viewer", viewer, true);
        viewerSide.StartListening();
        SessionClient sharer = new SessionClient();
        PrintingListener sharerSide = new PrintingListener("sharer", sharer, false);
        sharer.Connect("127.0.0.1:" + port);
        Wait(viewerSide.Opened, "viewer connection");
        Wait(sharerSide.Opened, "sharer connection");

        // Needs at least one monitor; sources[0] is the first one in the desktop's enumeration
        // order.
        List<CaptureSource> sources = CaptureSource.GetCaptureSources();
        WindowCapture capture = new WindowCapture(sources[0]);
        Console.WriteLine("sharer: " + sources.Count + " capture source(s), capturing " + sources[0].Bounds + " into a " + capture.Width + "x" + capture.Height + " bitmap");
        RTPClientInterface sharerRtp = new RTPClientInterface(sharer, false);
        sharerRtp.Start();
        VideoEncoder encoder = new VideoEncoder(new List<RTPClientInterface> { sharerRtp }, capture);
        // Gives the sharer's listener the encoder, so that DecoderFeedback from the viewer turns
        // into RequestKeyFrame.
        sharerSide.Encoder = encoder;

        RTPClientInterface viewerRtp = new RTPClientInterface(viewer, true);
        viewerRtp.Start();
        Console.WriteLine("viewer: key frame requested: " + viewerRtp.RequestKeyFrame(true));
        // Polls every 50 ms for at most 10000 ms until the encoder reports at least 3 frames and
        // the viewer has at least one packet. Unlike Wait, running out of time does not throw; the
        // counts are simply printed.
        for (int waited = 0; waited < 10000 && (encoder.GetFrameCount() < 3 || viewerSide.Packets == 0); waited += 50)
        {
            Thread.Sleep(50);
        }
        Console.WriteLine("viewer: " + viewerSide.Packets + " RTP packets, " + viewerSide.Bytes + " bytes received; sharer encoded " + encoder.GetFrameCount() + " frames");

        CursorSink sink = new CursorSink { Sharer = sharer };
        CursorListener cursorListener = new CursorListener(sink);
        // The CursorListener thread polls every 20 ms; this 200 ms pause lets it run before the
        // cursor is changed.
        Thread.Sleep(200);
        Module1.ChangeCursor(32513);
        Wait(viewerSide.CursorReceived, "cursor update");

        // Calling the timer handler directly sends now instead of after 5 minutes. SendEvents
        // returns at once, and the outcome reaches observer, which Wait then blocks on.
        AnalyticsReporter.OnTimerElapsed(null, null);
        Wait(observer.Done, "analytics send");
        int events = 0;
        // Each body is decoded as the protobuf EventRecordBatch that AnalyticsSender posts, and
        // the events of all bodies are summed.
        foreach (byte[] body in collector.Received)
        {
            events += ProtoBuf.Serializer.Deserialize<Analytics.EventRecordBatch>(new MemoryStream(body)).Events.Count;
        }
        Console.WriteLine("analytics: send succeeded: " + observer.Succeeded + ", collector received " + collector.Received.Length + " batch(es) with " + events + " event(s)");

        // The encoder and cursor listener stop before the sessions are unregistered and the
        // dispatcher is disposed. The cursor sink sends through the sharer's session, so it must
        // not outlive it.
        encoder.Stop();
        cursorListener.Dispose();
        sharerRtp.Dispose();
        viewerRtp.Dispose();
        capture.Dispose();
        viewer.Unregister();
        sharer.Unregister();
        ConnectionDispatcher.Instance.Dispose();
        collector.Stop();

        // The folder is created before SaveToFile is called. The save result and the length of
        // what ReadFromFile returns are printed.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gallelia", "Gallelia");
        Directory.CreateDirectory(folder);
        FileLogger logger = FileLogger.GetInstance();
        Console.WriteLine("log saved: " + logger.SaveToFile() + ", " + logger.ReadFromFile().Length + " bytes");
        Console.WriteLine("done");
        return 0;
    }
}
