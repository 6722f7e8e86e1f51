/*
 * Represents one tunnel connection as a ChannelMessage. Outgoing calls go through the shared
 * ConnectionDispatcher, and the dispatcher's callbacks come back through the overrides, most of
 * which forward to the IConnectionListener in Listener. Incoming control data is reassembled into
 * ControlMessage objects in connectionBuffer. Listener must be set before a forwarding callback
 * fires, because those calls dereference it without a check.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

public class SessionClient : ChannelMessage, IDisposable
{
    public enum ConnectionMode
    {
        None,
        Connecting
    }

    public enum ConnectionState
    {
        Closed,
        Opening,
        Open
    }

    /// <summary>
    /// Becomes true when OnTransportReported receives "stun" or "relay". Nothing in this class sets
    /// it back to false after construction.
    /// </summary>
    public bool Relayed;

    protected int connectionId;

    protected ValueType connectionInfo;

    protected Socket socket;

    protected string remoteAddress;

    protected ConnectionMode mode;

    /// <summary>
    /// connectionBuffer holds partial frames between OnDataReceived calls.
    /// </summary>
    protected byte[] rxBuffer;

    protected ConnectionBuffer connectionBuffer;

    protected ConnectionState state;

    protected uint bufferSize;

    protected IConnectionListener eventListener;

    protected FBProtocol.IFBConnectionRTPDelegate rtpHandler;

    protected ConnectionDispatcher dispatcher;

    public IConnectionListener Listener
    {
        get
        {
            return eventListener;
        }
        set
        {
            eventListener = value;
        }
    }

    public FBProtocol.IFBConnectionRTPDelegate RtpDelegate
    {
        get
        {
            return rtpHandler;
        }
        set
        {
            rtpHandler = value;
        }
    }

    public SessionClient()
    {
        socket = null;
        connectionBuffer = new ConnectionBuffer();
        // Every client shares the dispatcher singleton and therefore its channel table.
        dispatcher = ConnectionDispatcher.Instance;
        Relayed = false;
    }

    public void Connect(string address)
    {
        remoteAddress = address;
        // The mode is recorded before the dispatcher is asked to connect.
        mode = ConnectionMode.Connecting;
        dispatcher.Connect(address, this);
    }

    public void Register()
    {
        dispatcher.Register(this);
    }

    public unsafe void SendRtp(void* data, uint length)
    {
        dispatcher.SendRtp(data, length, this);
    }

    /// <summary>
    /// Frames the message as MessageFactory.SerializeMessage does and sends it on the tunnel.
    /// </summary>
    public unsafe void SendMessage(FBProtocol.ControlMessage message)
    {
        byte[] data = MessageFactory.SerializeMessage(message).ToArray();
        // The array stays pinned only while SendData runs.
        fixed (byte* bytes = data)
        {
            dispatcher.SendData(bytes, (uint)data.Length, this);
        }
    }

    public void Activate()
    {
        // Switches this channel to the Default payload kind on the native side.
        dispatcher.SetMode(this, PayloadKind.Default);
    }

    public void Unregister()
    {
        dispatcher.Deregister(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRelayed()
    {
        return Relayed;
    }

    public override void OnOpened()
    {
        Console.WriteLine("Connection opened!!!");
        // A null Listener throws NullReferenceException here, as in the other forwarding
        // overrides.
        eventListener.OnConnectionOpened(this);
    }

    public override void OnClosed()
    {
        eventListener.OnConnectionClosed(this);
    }

    /// <summary>
    /// The dispatcher delivers the tunnel's control data here; every whole frame collected so far
    /// goes to the listener as a ControlMessage.
    /// </summary>
    public override void OnDataReceived(byte[] data)
    {
        connectionBuffer.Append(data);
        FBProtocol.ControlMessage message;
        // A partial frame stays in the buffer until later data completes it; the loop stops when
        // ReadMessage returns null.
        while ((message = connectionBuffer.ReadMessage()) != null)
        {
            eventListener.OnConnectionReceivedMessage(this, message);
        }
    }

    public override void OnRtpPacketReceived(byte[] data)
    {
        eventListener.OnReadRTPPacket(data);
    }

    /// <summary>
    /// Feedback values are ignored.
    /// </summary>
    public override void OnFeedbackReceived(int feedback)
    {
    }

    public override void OnTransportReported(string transport)
    {
        // The comparison is exact and case-sensitive, so "STUN" leaves Relayed unchanged. A null
        // transport throws.
        if (transport.Equals("stun") || transport.Equals("relay"))
        {
            Relayed = true;
        }
    }

    public override void OnIncomingTunnel()
    {
        eventListener.OnIncomingTunnel();
    }

    protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }
}
