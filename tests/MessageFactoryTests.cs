/*
 * Checks how MessageFactory wraps payloads in ControlMessages and frames them for the wire.
 */
using System;
using System.IO;
using FBProtocol;
using ProtoBuf;
using Xunit;

public class MessageFactoryTests
{
    [Fact]
    public void CreateControlMessageSetsTypeKindAndPayload()
    {
        DecoderFeedbackMessage feedback = new DecoderFeedbackMessage();
        ControlMessage message = MessageFactory.CreateControlMessage(feedback);
        Assert.Equal(MessageTypeId.DecoderFeedback, message.MessageType);
        Assert.Equal(PayloadKind.Control, message.PayloadKind);
        Assert.Same(feedback, message.GetDecoderFeedback());

        Assert.Equal(MessageTypeId.CursorImageUpdate, MessageFactory.CreateControlMessage(new CursorImageUpdateMessage()).MessageType);
        // A payload of a type it does not know gives null, not an exception.
        Assert.Null(MessageFactory.CreateControlMessage("not a payload"));
    }

    [Fact]
    public void SerializeMessageWritesPrefixHeaderAndBody()
    {
        DecoderFeedbackMessage feedback = new DecoderFeedbackMessage();
        feedback.SetRequestType(1);
        byte[] frame = MessageFactory.SerializeMessage(MessageFactory.CreateControlMessage(feedback)).ToArray();

        // The frame starts with the 2-byte length of the EventHeader, read here by BitConverter in
        // the machine's byte order, followed by the protobuf header and then the protobuf body.
        int headerLength = BitConverter.ToUInt16(frame, 0);
        EventHeader header = Serializer.Deserialize<EventHeader>(new MemoryStream(frame, 2, headerLength));
        int bodyLength = frame.Length - 2 - headerLength;
        // The header's length field counts only the body, which is the bytes left after the prefix
        // and the header.
        Assert.Equal((uint)bodyLength, header.GetLength());

        ControlMessage body = Serializer.Deserialize<ControlMessage>(new MemoryStream(frame, 2 + headerLength, bodyLength));
        Assert.Equal(MessageTypeId.DecoderFeedback, body.MessageType);
        Assert.Equal(PayloadKind.Control, body.PayloadKind);
        Assert.Equal(1, body.GetDecoderFeedback().GetRequestType());
    }
}
