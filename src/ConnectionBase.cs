/// <summary>
/// What the native tunnel layer calls back into: state changes, incoming data and RTP, channel
/// open and close, transport names and log text. ConnectionDispatcher implements it.
/// </summary>
public abstract class ConnectionBase
{
    public abstract void NotifyStateChanged(ProtocolEvent protocolEvent);

    public abstract unsafe void DeliverData(void* data, int length, int channelId);

    public abstract unsafe void DeliverRtpPacket(void* data, int length, int channelId);

    public abstract void DeliverFeedback(int value, int channelId);

    public abstract void NotifyConnectionOpened(int channelId);

    public abstract void NotifyConnectionClosed(int channelId);

    public abstract void SendToLogger(string message);

    public abstract void NotifyTransport(string transport, int channelId);

    public abstract void NotifyIncomingTunnel(int channelId);

    public abstract void NotifyLogMessage(string message);

    public abstract void ReceiveEmpty(string message);

    public abstract void NotifyText(string text, string detail);
}
