/*
 * Routes tunnel callbacks to ChannelMessage objects through one shared instance. Register records
 * each channel in the channels table under its Id and registers that Id with the native tunnel
 * context. The Deliver and Notify overrides look up the Id and forward to the matching channel,
 * silently ignoring ids that are not in the table. Payload bytes arrive as native pointers and are
 * copied into fresh managed arrays before forwarding. State changes, log lines and text are raised
 * instead as static events shared by every subscriber.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Module1;

public partial class ConnectionDispatcher : ConnectionBase, IDisposable
{
    public delegate void ConnectionEventHandler(object sender, PropertyBagEventArgs e);

    public delegate void RtpPacketEventHandler(object sender, BuddyEventArgs e);

    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public delegate void FrameEventHandler(object sender, BuddyStatusEventArgs e);

    public delegate void TextEventHandler(object sender, TextEventArgs e);

    private delegate void StringHandler(string message);

    /// <summary>
    /// These handler fields are static, so every subscriber receives events from any instance,
    /// including Instance.
    /// </summary>
    private static ConnectionEventHandler stateChangedHandler;

    private static RtpPacketEventHandler packetReceivedHandler;

    private static FrameEventHandler frameReceivedHandler;

    private static TextEventHandler textReceivedHandler;

    private static LogEventHandler logMessageReceivedHandler;

    /// <summary>
    /// Created once, during type initialization, and shared by every SessionClient.
    /// </summary>
    public static readonly ConnectionDispatcher Instance = new ConnectionDispatcher();

    private ChannelMessage activeChannel;

    private unsafe NativeChannel* nativeChannel;

    private unsafe NativeContext* nativeContext;

    private FileLogger logger;

    /// <summary>
    /// Maps a channel Id to its ChannelMessage; every callback lookup goes through it.
    /// </summary>
    private Hashtable channels;

    /// <summary>
    /// On static members, Synchronized locks on the type, which serializes subscribe and
    /// unsubscribe across threads.
    /// </summary>
    public static event ConnectionEventHandler StateChanged
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            stateChangedHandler = (ConnectionEventHandler)Delegate.Combine(stateChangedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            stateChangedHandler = (ConnectionEventHandler)Delegate.Remove(stateChangedHandler, value);
        }
    }

    public static event RtpPacketEventHandler PacketReceived
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            packetReceivedHandler = (RtpPacketEventHandler)Delegate.Combine(packetReceivedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            packetReceivedHandler = (RtpPacketEventHandler)Delegate.Remove(packetReceivedHandler, value);
        }
    }

    public static event FrameEventHandler FrameReceived
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            frameReceivedHandler = (FrameEventHandler)Delegate.Combine(frameReceivedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            frameReceivedHandler = (FrameEventHandler)Delegate.Remove(frameReceivedHandler, value);
        }
    }

    public static event TextEventHandler TextReceived
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            textReceivedHandler = (TextEventHandler)Delegate.Combine(textReceivedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            textReceivedHandler = (TextEventHandler)Delegate.Remove(textReceivedHandler, value);
        }
    }

    public static event LogEventHandler LogMessageReceived
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            logMessageReceivedHandler = (LogEventHandler)Delegate.Combine(logMessageReceivedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            logMessageReceivedHandler = (LogEventHandler)Delegate.Remove(logMessageReceivedHandler, value);
        }
    }

    public unsafe void Reset()
    {
        // Passes a default-constructed TableOption to the native reset.
        Module1.ResetTunnelChannels(nativeContext, default(TableOption));
    }

    public unsafe void Deregister(ChannelMessage channel)
    {
        Module1.DeregisterTunnelChannel(nativeContext, channel.Id);
    }

    public unsafe void Register(ChannelMessage channel)
    {
        // Hashtable.Add throws on a duplicate key, so a repeat Register keeps the first object
        // stored. The native registration below still runs every time.
        if (!channels.ContainsKey(channel.Id))
        {
            channels.Add(channel.Id, channel);
        }
        Module1.RegisterTunnelChannel(nativeContext, channel.Id);
    }

    public unsafe void SetMode(ChannelMessage channel, PayloadKind kind)
    {
        // The enum is converted to its integer value for the native call.
        Module1.SetTunnelChannelMode(nativeContext, Convert.ToInt32(kind), channel.Id);
    }

    /// <summary>
    /// Returns the native tunnel channel count.
    /// </summary>
    public unsafe int GetStatus()
    {
        return Module1.GetTunnelChannelCount(nativeContext);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsActive()
    {
        // A count of 0 gives false; any other count, such as 2, gives true.
        return Module1.GetTunnelChannelCount(nativeContext) != 0;
    }

    [SpecialName]
    protected static void RaiseStateChanged(object sender, PropertyBagEventArgs e)
    {
        // The local copy guards against the handler becoming null between the check and the
        // invoke.
        ConnectionEventHandler handler = stateChangedHandler;
        handler?.Invoke(sender, e);
    }

    [SpecialName]
    protected static void RaisePacketReceived(object sender, BuddyEventArgs e)
    {
        RtpPacketEventHandler handler = packetReceivedHandler;
        handler?.Invoke(sender, e);
    }

    [SpecialName]
    protected static void RaiseFrameReceived(object sender, BuddyStatusEventArgs e)
    {
        FrameEventHandler handler = frameReceivedHandler;
        handler?.Invoke(sender, e);
    }

    [SpecialName]
    protected static void RaiseTextReceived(object sender, TextEventArgs e)
    {
        TextEventHandler handler = textReceivedHandler;
        handler?.Invoke(sender, e);
    }

    [SpecialName]
    protected static void RaiseLogMessageReceived(object sender, LogEventArgs e)
    {
        LogEventHandler handler = logMessageReceivedHandler;
        handler?.Invoke(sender, e);
    }

    public override void NotifyStateChanged(ProtocolEvent protocolEvent)
    {
        // The protocol event travels as its integer value in the third argument.
        PropertyBagEventArgs args = new PropertyBagEventArgs(null, null, (int)protocolEvent, 0d);
        ConnectionEventHandler handler = stateChangedHandler;
        handler?.Invoke(this, args);
    }

    public override unsafe void DeliverData(void* data, int length, int channelId)
    {
        // Data for an id that is not in the table is dropped without an error.
        if (channels.ContainsKey(channelId))
        {
            // Copying gives the channel a managed array that does not depend on the native buffer
            // after this call returns. A length of 0 yields an empty array.
            byte[] array = new byte[length];
            IntPtr source = new IntPtr(data);
            Marshal.Copy(source, array, 0, length);
            ((ChannelMessage)channels[channelId]).OnDataReceived(array);
        }
    }

    /// <summary>
    /// Same copy as DeliverData, but routed to OnRtpPacketReceived, which SessionClient forwards to
    /// its listener as an RTP packet.
    /// </summary>
    public override unsafe void DeliverRtpPacket(void* data, int length, int channelId)
    {
        // Same lookup and copy as DeliverData; only the channel method differs.
        if (channels.ContainsKey(channelId))
        {
            byte[] array = new byte[length];
            IntPtr source = new IntPtr(data);
            Marshal.Copy(source, array, 0, length);
            ((ChannelMessage)channels[channelId]).OnRtpPacketReceived(array);
        }
    }

    /// <summary>
    /// Feedback values reach OnFeedbackReceived, which SessionClient ignores.
    /// </summary>
    public override void DeliverFeedback(int value, int channelId)
    {
        // Unknown ids are ignored here too.
        if (channels.ContainsKey(channelId))
        {
            ((ChannelMessage)channels[channelId]).OnFeedbackReceived(value);
        }
    }

    public override void NotifyConnectionOpened(int channelId)
    {
        // The channel's OnOpened, in SessionClient, passes this to its listener's
        // OnConnectionOpened.
        if (channels.ContainsKey(channelId))
        {
            ((ChannelMessage)channels[channelId]).OnOpened();
        }
    }

    /// <summary>
    /// A closed notification calls the channel's OnClosed, which SessionClient turns into
    /// OnConnectionClosed.
    /// </summary>
    public override void NotifyConnectionClosed(int channelId)
    {
        if (channels.ContainsKey(channelId))
        {
            ((ChannelMessage)channels[channelId]).OnClosed();
        }
    }

    public override void SendToLogger(string message)
    {
        // Log text goes straight to the FileLogger field, without raising LogMessageReceived.
        logger.Append(message);
    }

    /// <summary>
    /// The transport name goes to OnTransportReported, where SessionClient uses it to set Relayed.
    /// </summary>
    public override void NotifyTransport(string transport, int channelId)
    {
        if (channels.ContainsKey(channelId))
        {
            ((ChannelMessage)channels[channelId]).OnTransportReported(transport);
        }
    }

    /// <summary>
    /// An incoming tunnel calls the channel's OnIncomingTunnel, which SessionClient turns into
    /// OnIncomingTunnel.
    /// </summary>
    public override void NotifyIncomingTunnel(int channelId)
    {
        if (channels.ContainsKey(channelId))
        {
            ((ChannelMessage)channels[channelId]).OnIncomingTunnel();
        }
    }

    public override void NotifyLogMessage(string message)
    {
        // Unlike SendToLogger, this raises the static LogMessageReceived event and writes nothing
        // to the file.
        LogEventArgs args = new LogEventArgs(message);
        LogEventHandler handler = logMessageReceivedHandler;
        handler?.Invoke(this, args);
    }

    /// <summary>
    /// Messages passed here are ignored.
    /// </summary>
    public override void ReceiveEmpty(string message)
    {
    }

    public override void NotifyText(string text, string detail)
    {
        // The text and detail fill the first and third arguments, with null between them.
        TextEventArgs args = new TextEventArgs(text, null, detail);
        TextEventHandler handler = textReceivedHandler;
        handler?.Invoke(this, args);
    }

    protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            // Only the disposing path calls Destroy.
            Destroy();
        }
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }
}
