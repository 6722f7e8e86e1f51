/*
 * Connects a SessionClient to a TunnelSession. It installs itself as the client's listener and
 * registers the client for incoming tunnels when asked to. It attaches the tunnel session when the
 * connection opens and registers again after each close. The other listener callbacks are empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;

public class ConnectionListener : IConnectionListener, IDisposable
{
    private delegate void ListenCallback();

    private TunnelSession tunnelSession;

    public Dispatcher Dispatcher;

    private bool listenForTunnel;

    private bool isListening;

    private SessionClient connection;

    /// <summary>
    /// Listens to connection, and becomes its Listener. With listenForTunnel set, StartListening
    /// waits for incoming tunnels on it.
    /// </summary>
    public ConnectionListener(SessionClient connection, [MarshalAs(UnmanagedType.U1)] bool listenForTunnel)
    {
        this.connection = connection;
        this.listenForTunnel = listenForTunnel;
        // Overwrites any listener the client had before.
        connection.Listener = this;
    }

    public TunnelSession Tunnel
    {
        get
        {
            return tunnelSession;
        }
        set
        {
            tunnelSession = value;
        }
    }

    public void StartListening()
    {
        if (listenForTunnel)
        {
            Console.WriteLine("Listening for incoming jingle tunnel");
            // Registering through the client puts it in the shared dispatcher's channel table.
            connection.Register();
            isListening = true;
        }
    }

    public virtual void OnConnectionOpened(SessionClient connection)
    {
        // Tunnel must be set before the connection opens, because a null tunnelSession throws
        // NullReferenceException here. The stored connection is attached, not the argument.
        tunnelSession.Attach(this.connection);
    }

    public virtual void OnConnectionClosed(SessionClient connection)
    {
        // Closing calls StartListening again, so a listener built with listenForTunnel keeps
        // waiting for new tunnels; without that flag, a close does nothing.
        StartListening();
    }

    public virtual void OnConnectionReceivedMessage(SessionClient connection, FBProtocol.ControlMessage message)
    {
    }

    public virtual void OnConnectionEvent(SessionClient connection, int eventCode)
    {
    }

    public virtual void OnReadRTPPacket(byte[] data)
    {
    }

    public virtual void OnIncomingTunnel()
    {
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
