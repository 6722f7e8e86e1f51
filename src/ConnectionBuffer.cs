using System;
using System.IO;
using FBProtocol;
using ProtoBuf;

/// <summary>
/// Collects the bytes of a connection and cuts them into whole frames in the layout
/// MessageFactory.SerializeMessage writes: a 2-byte header length in machine byte order, the
/// EventHeader, then a ControlMessage of the length the header carries. Bytes may arrive split or
/// joined in any way; a frame comes out once all of it is in.
/// </summary>
public class ConnectionBuffer
{
    private byte[] data = new byte[1024];

    private int count;

    /// <summary>
    /// Appends received bytes after those already held.
    /// </summary>
    public void Append(byte[] bytes)
    {
        if (count + bytes.Length > data.Length)
        {
            Array.Resize(ref data, Math.Max(data.Length * 2, count + bytes.Length));
        }
        Buffer.BlockCopy(bytes, 0, data, count, bytes.Length);
        count += bytes.Length;
    }

    /// <summary>
    /// Takes the next whole frame out of the buffer and returns its message, or null while the
    /// frame is not complete.
    /// </summary>
    public ControlMessage ReadMessage()
    {
        if (count < MessageFactory.HeaderLength)
        {
            return null;
        }
        int headerLength = BitConverter.ToUInt16(data, 0);
        int bodyOffset = MessageFactory.HeaderLength + headerLength;
        if (count < bodyOffset)
        {
            return null;
        }
        EventHeader header = Serializer.Deserialize<EventHeader>(new MemoryStream(data, MessageFactory.HeaderLength, headerLength));
        int frameLength = bodyOffset + (int)header.GetLength();
        if (count < frameLength)
        {
            return null;
        }
        ControlMessage message = Serializer.Deserialize<ControlMessage>(new MemoryStream(data, bodyOffset, frameLength - bodyOffset));
        // The rest moves to the front, ready for the next frame.
        Buffer.BlockCopy(data, frameLength, data, 0, count - frameLength);
        count -= frameLength;
        return message;
    }
}
