using System;

/// <summary>
/// A log line reported by the tunnel layer.
/// </summary>
public class LogEventArgs : EventArgs
{
    private string message;

    public LogEventArgs(string a_message)
    {
        message = a_message;
    }

    public string Message
    {
        get
        {
            return message;
        }
    }
}
