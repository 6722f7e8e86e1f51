using System;
using System.Collections;
using System.Runtime.InteropServices;

public partial class ConnectionDispatcher
{
    /// <summary>
    /// Creates the channel table and the native tunnel context, with this dispatcher as the target
    /// of the tunnel layer's callbacks.
    /// </summary>
    private unsafe ConnectionDispatcher()
    {
        channels = new Hashtable();
        logger = FileLogger.GetInstance();
        nativeContext = Module1.CreateTunnelContext(this);
    }

    /// <summary>
    /// Enters the client in the channel table as Register does, so that the callbacks reach it,
    /// then opens a tunnel to address ("host:port").
    /// </summary>
    public unsafe void Connect(string address, SessionClient client)
    {
        if (!channels.ContainsKey(client.Id))
        {
            channels.Add(client.Id, client);
        }
        IntPtr text = Marshal.StringToHGlobalAnsi(address);
        try
        {
            Module1.OpenTunnel(nativeContext, (sbyte*)text.ToPointer(), client.Id);
        }
        finally
        {
            Marshal.FreeHGlobal(text);
        }
    }

    public unsafe void SendRtp(void* data, uint length, SessionClient client)
    {
        Module1.SendTunnelRtp(nativeContext, client.Id, data, length);
    }

    /// <summary>
    /// Sends framed control data (a serialized ControlMessage) on the client's tunnel.
    /// </summary>
    public unsafe void SendData(void* data, uint length, SessionClient client)
    {
        Module1.SendTunnelData(nativeContext, client.Id, data, length);
    }

    private unsafe void Destroy()
    {
        Module1.DestroyTunnelContext(nativeContext);
        nativeContext = null;
    }
}
