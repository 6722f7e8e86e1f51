/*
 * Builds protocol control messages and frames them for sending. CreateControlMessage chooses the
 * message type from the compile-time type T, marks every listed payload as Control, and returns
 * null for any T it does not list. SerializeMessage writes a frame made of a two-byte prefix, a
 * protobuf EventHeader holding the body length, and the protobuf body, in that order.
 */
using System;
using System.IO;
using FBProtocol;
using ProtoBuf;

public class MessageFactory
{
    /// <summary>
    /// The same value sizes the gap reserved before the header and the number of prefix bytes
    /// written into it, so changing it changes the framing.
    /// </summary>
    public static ushort HeaderLength = 2;

    public static ControlMessage CreateControlMessage<T>(T message)
    {
        ControlMessage controlMessage = new ControlMessage();
        // Matching uses exact typeof equality on T. A subclass, or a message passed through a
        // variable typed object, falls through to null.
        if (typeof(T) == typeof(MouseEventMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.MouseEvent);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as MouseEventMessage);
        }
        else if (typeof(T) == typeof(KeyboardEventMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.KeyboardEvent);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as KeyboardEventMessage);
        }
        else if (typeof(T) == typeof(SessionInitMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.SessionInit);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as SessionInitMessage);
        }
        else if (typeof(T) == typeof(PeersMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.Peers);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as PeersMessage);
        }
        else if (typeof(T) == typeof(SlaveEventMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.SlaveEvent);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as SlaveEventMessage);
        }
        else if (typeof(T) == typeof(ChangeOfControlMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.ChangeOfControl);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as ChangeOfControlMessage);
        }
        else if (typeof(T) == typeof(CursorImageUpdateMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.CursorImageUpdate);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as CursorImageUpdateMessage);
        }
        else if (typeof(T) == typeof(WindowStateChangedMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.WindowStateChanged);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as WindowStateChangedMessage);
        }
        else if (typeof(T) == typeof(SlaveSessionAnalyticsMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.SlaveSessionAnalytics);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as SlaveSessionAnalyticsMessage);
        }
        else if (typeof(T) == typeof(SlaveInviteMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.SlaveInvite);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as SlaveInviteMessage);
        }
        else if (typeof(T) == typeof(SlaveInviteResponseMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.SlaveInviteResponse);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as SlaveInviteResponseMessage);
        }
        else if (typeof(T) == typeof(DecoderFeedbackMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.DecoderFeedback);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as DecoderFeedbackMessage);
        }
        else if (typeof(T) == typeof(RawRTPPacketMessage))
        {
            controlMessage.SetMessageType(MessageTypeId.RawRTPPacket);
            controlMessage.SetPayloadKind(PayloadKind.Control);
            controlMessage.SetPayload(message as RawRTPPacketMessage);
        }
        else
        {
            // Unlisted types return null instead of throwing, so callers must check the result.
            controlMessage = null;
        }
        return controlMessage;
    }

    public static MemoryStream SerializeMessage(ControlMessage message)
    {
        MemoryStream frameStream = new MemoryStream();
        MemoryStream bodyStream = new MemoryStream();
        Serializer.Serialize(bodyStream, message);
        // Rewinding lets the later CopyTo copy the whole body from the start.
        bodyStream.Position = 0L;
        EventHeader eventHeader = new EventHeader();
        eventHeader.SetLength((uint)bodyStream.Length);
        MemoryStream headerStream = new MemoryStream();
        // Starting two bytes in leaves a zero-filled gap ahead of the header for the prefix.
        headerStream.Position = HeaderLength;
        Serializer.Serialize(headerStream, eventHeader);
        headerStream.Position = 0L;
        // The prefix is derived from the header's own length, not counting the gap. For example, a
        // 6-byte header gives a stream of 8 and passes 6 to ToUpperCharacter. BitConverter uses
        // the machine's byte order.
        byte[] value = BitConverter.GetBytes(Module1.ToUpperCharacter((ushort)(headerStream.Length - HeaderLength)));
        // Only the first HeaderLength bytes are written, overwriting the gap.
        headerStream.Write(value, 0, HeaderLength);
        headerStream.Position = 0L;
        headerStream.CopyTo(frameStream);
        bodyStream.CopyTo(frameStream);
        // The returned stream's position is at its end, so a reader must rewind it or use ToArray,
        // as SessionClient.SendMessage does.
        return frameStream;
    }
}
