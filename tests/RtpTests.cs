/*
 * Drives RTPClientInterface over a loopback SessionClient tunnel. Connect opens the tunnel and
 * returns the peer's PeerListener, which records the control messages and RTP packets that reach
 * the peer. The tests cover the rate limit on key-frame requests, when the bitrate, frame-rate and
 * statistics events are raised, and encoder frames leaving as RTP. Private thread fields are read
 * by reflection to check which threads Stop and Dispose end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AppSharingClasses;
using FBProtocol;
using Xunit;

public unsafe class RtpTests
{
    private class PeerListener : ConnectionListener
    {
        public int Opened;
        public readonly List<ControlMessage> Messages = new List<ControlMessage>();
        public readonly List<byte[]> Packets = new List<byte[]>();

        public PeerListener(SessionClient connection, bool listen) : base(connection, listen)
        {
            // Each side gets its own TunnelSession for the base class to use.
            Tunnel = new TunnelSession();
        }

        /// <summary>
        /// Incremented atomically because WaitFor reads it from the test thread while the open is
        /// reported.
        /// </summary>
        public override void OnConnectionOpened(SessionClient connection) { base.OnConnectionOpened(connection); Interlocked.Increment(ref Opened); }

        public override void OnConnectionReceivedMessage(SessionClient connection, ControlMessage message) { lock (Messages) Messages.Add(message); }

        public override void OnReadRTPPacket(byte[] data) { lock (Packets) Packets.Add(data); }
    }

    private static void WaitFor(Func<bool> condition, int timeout = 5000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeout, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Opens a loopback tunnel from local to peer; the peer's listener records what arrives.
    /// </summary>
    private static PeerListener Connect(SessionClient local, SessionClient peer)
    {
        // Binds port 0 to get a free loopback port, then releases it and hands it to both sides
        // through APPSHARING_TUNNEL_PORT.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("APPSHARING_TUNNEL_PORT", port.ToString());
        PeerListener peerSide = new PeerListener(peer, true);
        PeerListener localSide = new PeerListener(local, false);
        // The peer must be listening before local connects.
        peerSide.StartListening();
        local.Connect("127.0.0.1:" + port);
        // Waits for both sides, since either may report the open first.
        WaitFor(() => peerSide.Opened == 1 && localSide.Opened == 1);
        return peerSide;
    }

    private static Thread ThreadOf(object owner, string field)
    {
        return (Thread)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    [Fact]
    public void KeyFrameRequestGoesToThePeerAtMostOncePerTwoSeconds()
    {
        using (SessionClient local = new SessionClient())
        using (SessionClient peer = new SessionClient())
        using (RTPClientInterface rtp = new RTPClientInterface(local, false))
        {
            PeerListener peerSide = Connect(local, peer);
            Stopwatch watch = Stopwatch.StartNew();
            // The first request goes out as a DecoderFeedback with request type 1.
            Assert.True(rtp.RequestKeyFrame(false));
            WaitFor(() => { lock (peerSide.Messages) return peerSide.Messages.Count == 1; });
            Assert.Equal(MessageTypeId.DecoderFeedback, peerSide.Messages[0].MessageType);
            Assert.Equal(1, peerSide.Messages[0].GetDecoderFeedback().GetRequestType());

            Assert.False(rtp.RequestKeyFrame(false));
            // Every call inside the window returns false and sends nothing.
            WaitFor(() => rtp.RequestKeyFrame(false));
            // Polling until a call succeeds again must take at least 1.9 s, the two-second window
            // less some tolerance for timing.
            Assert.True(watch.ElapsedMilliseconds >= 1900);
            WaitFor(() => { lock (peerSide.Messages) return peerSide.Messages.Count == 2; });
            // The short pause shows that the successful call sent exactly one more message and the
            // refused calls sent none.
            Thread.Sleep(100);
            Assert.Equal(2, peerSide.Messages.Count);
            peer.Unregister();
            local.Unregister();
        }
    }

    [Fact]
    public void NotificationsReachTheEventsOnlyWhileRunning()
    {
        using (SessionClient session = new SessionClient())
        {
            RTPClientInterface rtp = new RTPClientInterface(session, false);
            List<string> raised = new List<string>();
            Hashtable statistics = null;
            rtp.BitrateChanged += (sender, e) => { lock (raised) raised.Add("bitrate " + e.Timestamp); };
            rtp.FrameRateChanged += (sender, e) => { lock (raised) raised.Add("frameRate " + e.Timestamp); };
            rtp.StatisticsUpdated += (sender, e) => statistics = e.ReceivedEvent;

            // Before Start these notifications raise nothing.
            rtp.NotifyBitrateChanged(5);
            rtp.NotifyFrameRateChanged(5);
            Assert.Empty(raised);

            rtp.Start();
            // The first report of the channel carries the bitrate it measured: nothing was sent.
            WaitFor(() => statistics != null);
            // The only bitrate event so far carries 0, and e.Timestamp holds the reported value.
            Assert.Equal(new[] { "bitrate 0" }, raised);
            // The ordinal sort gives the keys a fixed order to compare.
            Assert.Equal(new[] { "fractionLoss", "nackRate", "nackRatio", "outRate", "rtt" }, SortedKeys(statistics));
            rtp.NotifyFrameRateChanged(12);
            // Asserted at once, so the frame-rate event is expected to be raised during the call.
            Assert.Equal("frameRate 12", raised[1]);

            rtp.Stop();
            rtp.NotifyFrameRateChanged(13);
            // After Stop, notifications raise nothing.
            Assert.Equal(2, raised.Count);
            Thread process = ThreadOf(rtp, "processThread");
            // Stop is expected to end the process thread, though not necessarily before it
            // returns.
            WaitFor(() => !process.IsAlive);
            rtp.Dispose();
        }
    }

    private static string[] SortedKeys(Hashtable table)
    {
        string[] keys = new string[table.Count];
        table.Keys.CopyTo(keys, 0);
        Array.Sort(keys, StringComparer.Ordinal);
        return keys;
    }

    [Fact]
    public void EncoderFramesReachThePeerAsRtpAndStopAndDisposeEndTheThreads()
    {
        // Sets a single 64 x 48 monitor, cleared again in finally so later tests see the default
        // desktop.
        Environment.SetEnvironmentVariable(Module1.MonitorsVariable, "64x48");
        try
        {
            using (SessionClient local = new SessionClient())
            using (SessionClient peer = new SessionClient())
            using (WindowCapture capture = new WindowCapture(CaptureSource.GetCaptureSources()[0]))
            {
                PeerListener peerSide = Connect(local, peer);
                RTPClientInterface rtp = new RTPClientInterface(local, true);
                int bitrate = 0;
                rtp.BitrateChanged += (sender, e) => bitrate = e.Timestamp;
                rtp.Start();
                uint* pixels = (uint*)((byte*)capture.BitmapHandle + 8);
                // Every pixel differs from its neighbour, so the key frame packs 3072 one-pixel
                // runs. That makes 8 + 8 * 3072 = 24584 bytes after the count, too many for one
                // packet.
                for (int index = 0; index < 64 * 48; index++)
                {
                    pixels[index] = (uint)index;
                }
                VideoEncoder encoder = new VideoEncoder(new List<RTPClientInterface> { rtp }, capture);
                encoder.RequestKeyFrame();

                // Frames go out as RTP (version 2, payload type 96); the first one is a key frame
                // of several packets, which the marker bit ends.
                WaitFor(() => bitrate > 0);
                List<byte[]> packets;
                lock (peerSide.Packets) packets = new List<byte[]>(peerSide.Packets);
                Assert.True(packets.Count > 3);
                // 0x80 is RTP version 2 with no padding, extension or CSRCs. The low seven bits of
                // the second byte hold payload type 96 and its top bit is the marker.
                Assert.All(packets, packet => Assert.Equal(new[] { 0x80, 96 }, new[] { packet[0], packet[1] & 0x7f }));
                // The first payload byte, right after the 12-byte fixed header, is expected to be
                // 1.
                Assert.Equal(1, packets[0][12]);
                Assert.Equal(0, packets[0][1] & 0x80);
                Assert.True(encoder.GetFrameCount() > 1);

                encoder.Stop();
                // encoder.Stop is expected to have ended its thread already, while the RTP threads
                // keep running until rtp.Dispose.
                Assert.False(ThreadOf(encoder, "thread").IsAlive);
                Thread process = ThreadOf(rtp, "processThread");
                Thread decode = ThreadOf(rtp, "decodeThread");
                Assert.True(process.IsAlive && decode.IsAlive);
                rtp.Dispose();
                Assert.False(process.IsAlive || decode.IsAlive);
                peer.Unregister();
                local.Unregister();
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(Module1.MonitorsVariable, null);
        }
    }
}
