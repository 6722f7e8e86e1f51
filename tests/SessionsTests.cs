/*
 * Covers the session layer over loopback TCP, starting with a listening and a connecting
 * SessionClient that exchange control messages and RTP. It also checks that the listener takes a
 * second connection after the first closes, that ConnectionBuffer cuts whole frames out of a byte
 * stream, and that ConnectionDispatcher routes by client id. RecordingListener counts opens,
 * closes and incoming tunnels and keeps the last message and RTP packet it received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FBProtocol;
using Xunit;

public class SessionsTests
{
    private class RecordingListener : ConnectionListener
    {
        public int Opened, Closed, Incoming;
        public ControlMessage Message;
        public byte[] Rtp;

        public RecordingListener(SessionClient connection, bool listen) : base(connection, listen)
        {
            Tunnel = new TunnelSession();
        }

        public override void OnConnectionOpened(SessionClient connection)
        {
            // The base handling runs before the count is raised, so once WaitFor sees the count
            // the base has finished, which the Tunnel.Session assertions rely on.
            base.OnConnectionOpened(connection);
            Interlocked.Increment(ref Opened);
        }

        public override void OnConnectionClosed(SessionClient connection)
        {
            base.OnConnectionClosed(connection);
            Interlocked.Increment(ref Closed);
        }

        public override void OnIncomingTunnel() { Interlocked.Increment(ref Incoming); }

        public override void OnConnectionReceivedMessage(SessionClient connection, ControlMessage message) { Message = message; }

        public override void OnReadRTPPacket(byte[] data) { Rtp = data; }
    }

    /// <summary>
    /// Finds a free loopback port by binding port 0 and releasing it, then publishes it in
    /// APPSHARING_TUNNEL_PORT for the SessionClients to use.
    /// </summary>
    private static int UseFreeTunnelPort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("APPSHARING_TUNNEL_PORT", port.ToString());
        return port;
    }

    private static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Builds a DecoderFeedback control message whose request type identifies which message
    /// arrived.
    /// </summary>
    private static ControlMessage Feedback(int requestType)
    {
        DecoderFeedbackMessage feedback = new DecoderFeedbackMessage();
        feedback.SetRequestType(requestType);
        return MessageFactory.CreateControlMessage(feedback);
    }

    [Fact]
    public unsafe void LoopbackSessionCarriesMessagesAndRtpAndListensAgain()
    {
        int port = UseFreeTunnelPort();
        SessionClient server = new SessionClient();
        SessionClient client = new SessionClient();
        SessionClient second = new SessionClient();
        try
        {
            RecordingListener serverSide = new RecordingListener(server, true);
            RecordingListener clientSide = new RecordingListener(client, false);
            // Starts listening before the client connects to the port.
            serverSide.StartListening();
            client.Connect("127.0.0.1:" + port);
            WaitFor(() => serverSide.Opened == 1 && clientSide.Opened == 1);
            // The listening side is told of exactly one incoming tunnel.
            Assert.Equal(1, serverSide.Incoming);
            // Each listener's tunnel refers to its own client.
            Assert.Same(server, serverSide.Tunnel.Session);
            Assert.Same(client, clientSide.Tunnel.Session);
            Assert.False(server.IsRelayed());

            client.SendMessage(Feedback(3));
            WaitFor(() => serverSide.Message != null);
            Assert.Equal(MessageTypeId.DecoderFeedback, serverSide.Message.MessageType);
            Assert.Equal(3, serverSide.Message.GetDecoderFeedback().GetRequestType());

            // The packet begins with the RTP version 2 byte and payload type 96, followed by
            // arbitrary bytes, and is expected to arrive unchanged.
            byte[] packet = { 0x80, 96, 0, 1, 2, 3, 4, 5 };
            fixed (byte* bytes = packet)
            {
                // fixed pins the array so its address stays valid for the pointer call.
                server.SendRtp(bytes, (uint)packet.Length);
            }
            WaitFor(() => clientSide.Rtp != null);
            Assert.Equal(packet, clientSide.Rtp);

            // The connecting side closes: the listening side is told and takes the next tunnel.
            client.Unregister();
            WaitFor(() => serverSide.Closed == 1);
            RecordingListener secondSide = new RecordingListener(second, false);
            second.Connect("127.0.0.1:" + port);
            WaitFor(() => serverSide.Opened == 2 && secondSide.Opened == 1);
            // Only the listening side was told of the close; the side that unregistered counts
            // none.
            Assert.Equal(0, clientSide.Closed);
        }
        finally
        {
            // Unregisters every client whatever point the test reached, including ones already
            // unregistered in the body.
            server.Unregister();
            client.Unregister();
            second.Unregister();
        }
    }

    [Fact]
    public void ConnectionBufferCutsWholeFramesAcrossSplitsAndJoins()
    {
        byte[] first = MessageFactory.SerializeMessage(Feedback(7)).ToArray();
        byte[] second = MessageFactory.SerializeMessage(MessageFactory.CreateControlMessage(new MouseEventMessage())).ToArray();
        ConnectionBuffer buffer = new ConnectionBuffer();

        // Feeds the first frame one byte at a time, and every prefix shorter than the whole frame
        // must yield nothing.
        for (int index = 0; index < first.Length - 1; index++)
        {
            buffer.Append(new[] { first[index] });
            Assert.Null(buffer.ReadMessage());
        }
        buffer.Append(new[] { first[first.Length - 1] });
        // The final byte completes the frame, which is read once, leaving the buffer empty.
        Assert.Equal(7, buffer.ReadMessage().GetDecoderFeedback().GetRequestType());
        Assert.Null(buffer.ReadMessage());

        // Two frames in one append come out as two messages, in order.
        byte[] joined = new byte[second.Length + first.Length];
        second.CopyTo(joined, 0);
        first.CopyTo(joined, second.Length);
        buffer.Append(joined);
        Assert.Equal(MessageTypeId.MouseEvent, buffer.ReadMessage().MessageType);
        Assert.Equal(MessageTypeId.DecoderFeedback, buffer.ReadMessage().MessageType);
        Assert.Null(buffer.ReadMessage());
    }

    [Fact]
    public void DispatcherDropsUnregisteredIdsAndRaisesTransportTextAndLog()
    {
        UseFreeTunnelPort();
        // The dispatcher and its static events are shared, so the handlers are removed in finally.
        ConnectionDispatcher dispatcher = ConnectionDispatcher.Instance;
        SessionClient registered = new SessionClient();
        SessionClient unregistered = new SessionClient();
        List<string> texts = new List<string>();
        ConnectionDispatcher.TextEventHandler onText = (sender, e) => { lock (texts) texts.Add(e.Message + "/" + e.Detail); };
        ConnectionDispatcher.LogEventHandler onLog = (sender, e) => { lock (texts) texts.Add(e.Message); };
        ConnectionDispatcher.TextReceived += onText;
        ConnectionDispatcher.LogMessageReceived += onLog;
        try
        {
            registered.Register();
            // Routed to an id never registered, these would reach a client without a listener.
            dispatcher.NotifyConnectionOpened(unregistered.Id);
            dispatcher.NotifyTransport("stun", unregistered.Id);
            // The "stun" notice routed to the unregistered id does not mark that client relayed.
            Assert.False(unregistered.IsRelayed());

            // "local" leaves the client direct, while "stun" and "relay" both mark it relayed.
            // Relayed is reset between them so the "relay" case is checked on its own.
            dispatcher.NotifyTransport("local", registered.Id);
            Assert.False(registered.IsRelayed());
            dispatcher.NotifyTransport("stun", registered.Id);
            Assert.True(registered.IsRelayed());
            registered.Relayed = false;
            dispatcher.NotifyTransport("relay", registered.Id);
            Assert.True(registered.IsRelayed());

            // The text handler joins message and detail with "/", while the log handler records
            // just the message.
            dispatcher.NotifyText("hello", "detail");
            dispatcher.NotifyLogMessage("log line");
            lock (texts)
            {
                Assert.Contains("hello/detail", texts);
                Assert.Contains("log line", texts);
            }
        }
        finally
        {
            ConnectionDispatcher.TextReceived -= onText;
            ConnectionDispatcher.LogMessageReceived -= onLog;
            registered.Unregister();
        }
    }
}
