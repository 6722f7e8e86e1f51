/// <summary>
/// Tunnel states the native layer reports through ConnectionBase.NotifyStateChanged.
/// </summary>
public enum ProtocolEvent
{
    Listening,
    Connecting,
    Connected,
    Closed,
    Failed
}
