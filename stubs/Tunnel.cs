// Stand-in for the product's native peer-to-peer tunnel layer: the context ConnectionDispatcher
// drives (its channel table, tunnel connect and accept, control data and RTP transport, and the
// callbacks into the dispatcher). Here loopback TCP carries the bytes. A registered channel
// accepts the next incoming connection on 127.0.0.1 at the port named by the environment variable
// APPSHARING_TUNNEL_PORT; OpenTunnel connects to "host:port". On the wire each unit is a 1-byte
// kind (control data or RTP), a 4-byte length in machine byte order, then the bytes. The callbacks
// reach the dispatcher from the stand-in's own background threads.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    private const string TunnelPortVariable = "APPSHARING_TUNNEL_PORT";

    private const byte TunnelControlData = 1;

    private const byte TunnelRtpData = 2;

    /// <summary>
    /// The transport name reported for a tunnel: a direct connection, neither "stun" nor "relay".
    /// </summary>
    private const string TunnelTransport = "local";

    private sealed class TunnelChannel
    {
        public int Mode;

        /// <summary>
        /// Registered and waiting: takes the next incoming connection.
        /// </summary>
        public bool Waiting;

        public TunnelLink Link;
    }

    private sealed class TunnelLink
    {
        public Socket Socket;

        public Thread Thread;

        /// <summary>
        /// Set once the link ends; a link closed on this side reports nothing.
        /// </summary>
        public bool Closed;

        public readonly object WriteLock = new object();
    }

    private sealed class TunnelState
    {
        public readonly Dictionary<int, TunnelChannel> Channels = new Dictionary<int, TunnelChannel>();

        public Socket Listener;

        public Thread Acceptor;
    }

    // The context block holds the GCHandle of the callback target at 0 and the GCHandle of the
    // tunnel state right after it.
    private static unsafe ConnectionBase TunnelTarget(NativeContext* context)
    {
        return (ConnectionBase)GCHandle.FromIntPtr(((IntPtr*)context)[0]).Target;
    }

    private static unsafe TunnelState GetTunnelState(NativeContext* context)
    {
        return (TunnelState)GCHandle.FromIntPtr(((IntPtr*)context)[1]).Target;
    }

    /// <summary>
    /// Creates the tunnel context; target receives every callback.
    /// </summary>
    internal static unsafe NativeContext* CreateTunnelContext(ConnectionBase target)
    {
        NativeContext* context = (NativeContext*)AllocateMemory((uint)(2 * IntPtr.Size));
        ((IntPtr*)context)[0] = GCHandle.ToIntPtr(GCHandle.Alloc(target));
        ((IntPtr*)context)[1] = GCHandle.ToIntPtr(GCHandle.Alloc(new TunnelState()));
        return context;
    }

    /// <summary>
    /// Closes every tunnel and the listening socket, then frees the context.
    /// </summary>
    internal static unsafe void DestroyTunnelContext(NativeContext* context)
    {
        ResetTunnelChannels(context, default(TableOption));
        GCHandle.FromIntPtr(((IntPtr*)context)[0]).Free();
        GCHandle.FromIntPtr(((IntPtr*)context)[1]).Free();
        ReleaseBlock(context);
    }

    /// <summary>
    /// Registers the channel: it waits for the next incoming tunnel, and the loopback port is
    /// listened on while some channel waits.
    /// </summary>
    internal static unsafe void RegisterTunnelChannel(NativeContext* context, int channelId)
    {
        ConnectionBase target = TunnelTarget(context);
        TunnelState state = GetTunnelState(context);
        lock (state)
        {
            TunnelChannel channel;
            if (!state.Channels.TryGetValue(channelId, out channel))
            {
                channel = new TunnelChannel();
                state.Channels.Add(channelId, channel);
            }
            if (channel.Link == null)
            {
                channel.Waiting = true;
            }
            if (channel.Waiting && state.Listener == null)
            {
                StartTunnelListener(target, state);
            }
        }
    }

    /// <summary>
    /// Deregisters the channel and closes its tunnel, without reporting the close to it.
    /// </summary>
    internal static unsafe void DeregisterTunnelChannel(NativeContext* context, int channelId)
    {
        TunnelState state = GetTunnelState(context);
        TunnelChannel channel;
        Thread acceptor;
        lock (state)
        {
            if (!state.Channels.TryGetValue(channelId, out channel))
            {
                return;
            }
            state.Channels.Remove(channelId);
            acceptor = StopIdleTunnelListener(state);
        }
        CloseTunnelLink(state, channel.Link);
        JoinTunnelThread(acceptor);
    }

    internal static unsafe void SetTunnelChannelMode(NativeContext* context, int mode, int channelId)
    {
        TunnelState state = GetTunnelState(context);
        lock (state)
        {
            TunnelChannel channel;
            if (state.Channels.TryGetValue(channelId, out channel))
            {
                channel.Mode = mode;
            }
        }
    }

    /// <summary>
    /// Resets the table: every channel is dropped and its tunnel closed, and listening stops.
    /// </summary>
    internal static unsafe void ResetTunnelChannels(NativeContext* context, TableOption option)
    {
        TunnelState state = GetTunnelState(context);
        List<TunnelChannel> channels;
        Thread acceptor;
        lock (state)
        {
            channels = new List<TunnelChannel>(state.Channels.Values);
            state.Channels.Clear();
            acceptor = StopIdleTunnelListener(state);
        }
        foreach (TunnelChannel channel in channels)
        {
            CloseTunnelLink(state, channel.Link);
        }
        JoinTunnelThread(acceptor);
    }

    internal static unsafe int GetTunnelChannelCount(NativeContext* context)
    {
        TunnelState state = GetTunnelState(context);
        lock (state)
        {
            return state.Channels.Count;
        }
    }

    /// <summary>
    /// Opens a tunnel for the channel to address, "host:port", on a background thread.
    /// </summary>
    internal static unsafe void OpenTunnel(NativeContext* context, sbyte* address, int channelId)
    {
        ConnectionBase target = TunnelTarget(context);
        TunnelState state = GetTunnelState(context);
        string text = new string(address);
        TunnelLink link = new TunnelLink();
        TunnelLink previous;
        Thread acceptor;
        lock (state)
        {
            TunnelChannel channel;
            if (!state.Channels.TryGetValue(channelId, out channel))
            {
                channel = new TunnelChannel();
                state.Channels.Add(channelId, channel);
            }
            previous = channel.Link;
            channel.Link = link;
            channel.Waiting = false;
            acceptor = StopIdleTunnelListener(state);
            link.Thread = new Thread(() => RunTunnel(target, state, channelId, link, text));
            link.Thread.IsBackground = true;
            link.Thread.Start();
        }
        CloseTunnelLink(state, previous);
        JoinTunnelThread(acceptor);
    }

    internal static unsafe void SendTunnelData(NativeContext* context, int channelId, void* data, uint length)
    {
        SendTunnelUnit(GetTunnelState(context), channelId, TunnelControlData, data, length);
    }

    internal static unsafe void SendTunnelRtp(NativeContext* context, int channelId, void* data, uint length)
    {
        SendTunnelUnit(GetTunnelState(context), channelId, TunnelRtpData, data, length);
    }

    /// <summary>
    /// Writes one unit on the channel's tunnel; with no open tunnel the bytes are dropped.
    /// </summary>
    private static unsafe void SendTunnelUnit(TunnelState state, int channelId, byte kind, void* data, uint length)
    {
        TunnelLink link = null;
        lock (state)
        {
            TunnelChannel channel;
            if (state.Channels.TryGetValue(channelId, out channel))
            {
                link = channel.Link;
            }
        }
        Socket socket = link?.Socket;
        if (socket == null)
        {
            return;
        }
        byte[] unit = new byte[5 + length];
        unit[0] = kind;
        Buffer.BlockCopy(BitConverter.GetBytes((int)length), 0, unit, 1, 4);
        Marshal.Copy((IntPtr)data, unit, 5, (int)length);
        lock (link.WriteLock)
        {
            try
            {
                int sent = 0;
                while (sent < unit.Length)
                {
                    sent += socket.Send(unit, sent, unit.Length - sent, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                // A broken tunnel is noticed and reported by its reading thread.
            }
        }
    }

    // Called with the state locked.
    private static void StartTunnelListener(ConnectionBase target, TunnelState state)
    {
        int port;
        if (!int.TryParse(Environment.GetEnvironmentVariable(TunnelPortVariable), out port))
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                target.NotifyLogMessage("Tunnel: " + TunnelPortVariable + " is not set, not listening");
                target.NotifyStateChanged(ProtocolEvent.Failed);
            });
            return;
        }
        Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            listener.Listen(4);
        }
        catch (SocketException e)
        {
            listener.Close();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                target.NotifyLogMessage("Tunnel: cannot listen on port " + port + ": " + e.Message);
                target.NotifyStateChanged(ProtocolEvent.Failed);
            });
            return;
        }
        state.Listener = listener;
        state.Acceptor = new Thread(() => AcceptTunnels(target, state, listener, port));
        state.Acceptor.IsBackground = true;
        state.Acceptor.Start();
    }

    /// <summary>
    /// Closes the listening socket once no channel waits; returns the accepting thread to join.
    /// Called with the state locked.
    /// </summary>
    private static Thread StopIdleTunnelListener(TunnelState state)
    {
        if (state.Listener == null)
        {
            return null;
        }
        foreach (TunnelChannel channel in state.Channels.Values)
        {
            if (channel.Waiting)
            {
                return null;
            }
        }
        Thread acceptor = state.Acceptor;
        state.Listener.Close();
        state.Listener = null;
        state.Acceptor = null;
        return acceptor;
    }

    private static void AcceptTunnels(ConnectionBase target, TunnelState state, Socket listener, int port)
    {
        target.NotifyStateChanged(ProtocolEvent.Listening);
        target.NotifyLogMessage("Tunnel: listening on 127.0.0.1:" + port);
        while (true)
        {
            Socket socket;
            try
            {
                if (!listener.Poll(100000, SelectMode.SelectRead))
                {
                    continue;
                }
                socket = listener.Accept();
            }
            catch (Exception)
            {
                // The listening socket was closed.
                return;
            }
            lock (state)
            {
                if (state.Listener != listener)
                {
                    socket.Close();
                    return;
                }
                int channelId = 0;
                TunnelChannel waiting = null;
                foreach (KeyValuePair<int, TunnelChannel> entry in state.Channels)
                {
                    if (entry.Value.Waiting)
                    {
                        channelId = entry.Key;
                        waiting = entry.Value;
                        break;
                    }
                }
                TunnelLink link = new TunnelLink();
                link.Socket = socket;
                waiting.Waiting = false;
                waiting.Link = link;
                link.Thread = new Thread(() => RunTunnel(target, state, channelId, link, null));
                link.Thread.IsBackground = true;
                link.Thread.Start();
                // This thread ends with the listening socket once no channel waits.
                StopIdleTunnelListener(state);
                if (state.Listener != listener)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The thread of one tunnel: connects when address is set (the accepting side already has its
    /// socket), reports the tunnel open, then delivers each unit read until the tunnel ends.
    /// </summary>
    private static unsafe void RunTunnel(ConnectionBase target, TunnelState state, int channelId, TunnelLink link, string address)
    {
        if (address != null)
        {
            target.NotifyStateChanged(ProtocolEvent.Connecting);
            Socket socket = null;
            try
            {
                int colon = address.LastIndexOf(':');
                string host = address.Substring(0, colon);
                int port = int.Parse(address.Substring(colon + 1));
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                socket = new Socket(addresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(addresses, port);
            }
            catch (Exception e)
            {
                socket?.Close();
                bool report;
                lock (state)
                {
                    report = !link.Closed;
                    link.Closed = true;
                }
                if (report)
                {
                    target.NotifyLogMessage("Tunnel: cannot connect to " + address + ": " + e.Message);
                    target.NotifyStateChanged(ProtocolEvent.Failed);
                }
                return;
            }
            lock (state)
            {
                if (link.Closed)
                {
                    socket.Close();
                    return;
                }
                link.Socket = socket;
            }
        }
        else
        {
            target.NotifyIncomingTunnel(channelId);
        }
        target.NotifyTransport(TunnelTransport, channelId);
        target.NotifyConnectionOpened(channelId);
        target.NotifyStateChanged(ProtocolEvent.Connected);
        try
        {
            byte[] header = new byte[5];
            while (ReadTunnelBytes(link.Socket, header, 5, true))
            {
                int length = BitConverter.ToInt32(header, 1);
                byte[] payload = new byte[length];
                if (!ReadTunnelBytes(link.Socket, payload, length, false))
                {
                    break;
                }
                void* block = AllocateMemory((uint)Math.Max(length, 1));
                try
                {
                    Marshal.Copy(payload, 0, (IntPtr)block, length);
                    if (header[0] == TunnelRtpData)
                    {
                        target.DeliverRtpPacket(block, length, channelId);
                    }
                    else
                    {
                        target.DeliverData(block, length, channelId);
                    }
                }
                finally
                {
                    ReleaseBlock(block);
                }
            }
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        bool closedByPeer;
        lock (state)
        {
            closedByPeer = !link.Closed;
            link.Closed = true;
            TunnelChannel channel;
            if (state.Channels.TryGetValue(channelId, out channel) && channel.Link == link)
            {
                channel.Link = null;
            }
        }
        link.Socket.Close();
        if (closedByPeer)
        {
            target.NotifyStateChanged(ProtocolEvent.Closed);
            target.NotifyConnectionClosed(channelId);
        }
    }

    /// <summary>
    /// Reads count bytes; false when the tunnel ends first. Waiting for the start of a unit polls,
    /// so that a close on this side ends the wait.
    /// </summary>
    private static bool ReadTunnelBytes(Socket socket, byte[] buffer, int count, bool poll)
    {
        int read = 0;
        while (read < count)
        {
            if (poll && read == 0 && !socket.Poll(100000, SelectMode.SelectRead))
            {
                continue;
            }
            int received = socket.Receive(buffer, read, count - read, SocketFlags.None);
            if (received == 0)
            {
                return false;
            }
            read += received;
        }
        return true;
    }

    /// <summary>
    /// Closes a link from this side and waits for its thread, unless that is the calling thread.
    /// </summary>
    private static void CloseTunnelLink(TunnelState state, TunnelLink link)
    {
        if (link == null)
        {
            return;
        }
        Socket socket;
        lock (state)
        {
            link.Closed = true;
            socket = link.Socket;
        }
        socket?.Close();
        JoinTunnelThread(link.Thread);
    }

    private static void JoinTunnelThread(Thread thread)
    {
        if (thread != null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }
}
