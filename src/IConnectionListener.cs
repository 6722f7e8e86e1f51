/// <summary>
/// Receives what happens on one SessionClient: open, close, control messages, other events, RTP
/// packets and incoming tunnels.
/// </summary>
public interface IConnectionListener
{
    void OnConnectionOpened(SessionClient connection);

    void OnConnectionClosed(SessionClient connection);

    void OnConnectionReceivedMessage(SessionClient connection, FBProtocol.ControlMessage message);

    void OnConnectionEvent(SessionClient connection, int eventCode);

    void OnReadRTPPacket(byte[] data);

    void OnIncomingTunnel();
}
