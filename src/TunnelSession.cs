/// <summary>
/// The session carried by a tunnel once it is open. ConnectionListener attaches its connection to
/// it when the connection opens.
/// </summary>
public class TunnelSession
{
    private SessionClient session;

    public SessionClient Session
    {
        get
        {
            return session;
        }
    }

    public void Attach(SessionClient connection)
    {
        session = connection;
    }
}
