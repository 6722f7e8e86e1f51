/*
 * Defines the protobuf-net contract for control messages: a ControlMessage carries a type id, a
 * payload kind and one field per payload type, and an EventHeader carries a length. Senders set
 * the type and the matching payload separately and nothing here links the two, so a receiver must
 * pick the field that MessageType names.
 */
using ProtoBuf;

public enum MessageTypeId
{
    /// <summary>
    /// Numbering starts at 1 and each later member counts up, so SlaveEvent is 5 and RawRTPPacket
    /// is 13; inserting a member shifts every value after it and changes what peers read.
    /// </summary>
    MouseEvent = 1,
    KeyboardEvent,
    SessionInit,
    Peers,
    SlaveEvent,
    ChangeOfControl,
    CursorImageUpdate,
    WindowStateChanged,
    SlaveSessionAnalytics,
    SlaveInvite,
    SlaveInviteResponse,
    DecoderFeedback,
    RawRTPPacket
}

/// <summary>
/// Control is 0 and Default is 1, so a new ControlMessage starts as Control.
/// </summary>
public enum PayloadKind
{
    Control,
    Default
}

namespace FBProtocol
{
    /// <summary>
    /// One control message on the wire: its type, its payload kind and one optional field per
    /// payload type.
    /// </summary>
    [ProtoContract]
    public class ControlMessage
    {
        /// <summary>
        /// The ProtoMember numbers are the wire field numbers; changing or reusing one breaks
        /// reading messages written with the old numbers. A message whose type was never set holds
        /// 0, which no MessageTypeId member names.
        /// </summary>
        [ProtoMember(1)]
        private MessageTypeId messageType;

        [ProtoMember(2)]
        private PayloadKind payloadKind;

        /// <summary>
        /// Payload fields left null are left out when serialized, so only the payloads a sender set
        /// reach the other side.
        /// </summary>
        [ProtoMember(3)]
        private MouseEventMessage mouseEvent;

        [ProtoMember(4)]
        private KeyboardEventMessage keyboardEvent;

        [ProtoMember(5)]
        private SessionInitMessage sessionInit;

        [ProtoMember(6)]
        private PeersMessage peers;

        [ProtoMember(7)]
        private SlaveEventMessage slaveEvent;

        [ProtoMember(8)]
        private ChangeOfControlMessage changeOfControl;

        [ProtoMember(9)]
        private CursorImageUpdateMessage cursorImageUpdate;

        [ProtoMember(10)]
        private WindowStateChangedMessage windowStateChanged;

        [ProtoMember(11)]
        private SlaveSessionAnalyticsMessage slaveSessionAnalytics;

        [ProtoMember(12)]
        private SlaveInviteMessage slaveInvite;

        [ProtoMember(13)]
        private SlaveInviteResponseMessage slaveInviteResponse;

        [ProtoMember(14)]
        private DecoderFeedbackMessage decoderFeedback;

        [ProtoMember(15)]
        private RawRTPPacketMessage rawRTPPacket;

        public MessageTypeId MessageType
        {
            get { return messageType; }
        }

        public PayloadKind PayloadKind
        {
            get { return payloadKind; }
        }

        public void SetMessageType(MessageTypeId type) { messageType = type; }

        public void SetPayloadKind(PayloadKind kind) { payloadKind = kind; }

        /// <summary>
        /// Each overload only assigns its own field; setting a second payload keeps the first, and
        /// both are sent.
        /// </summary>
        public void SetPayload(MouseEventMessage payload) { mouseEvent = payload; }

        public void SetPayload(KeyboardEventMessage payload) { keyboardEvent = payload; }

        public void SetPayload(SessionInitMessage payload) { sessionInit = payload; }

        public void SetPayload(PeersMessage payload) { peers = payload; }

        public void SetPayload(SlaveEventMessage payload) { slaveEvent = payload; }

        public void SetPayload(ChangeOfControlMessage payload) { changeOfControl = payload; }

        public void SetPayload(CursorImageUpdateMessage payload) { cursorImageUpdate = payload; }

        public void SetPayload(WindowStateChangedMessage payload) { windowStateChanged = payload; }

        public void SetPayload(SlaveSessionAnalyticsMessage payload) { slaveSessionAnalytics = payload; }

        public void SetPayload(SlaveInviteMessage payload) { slaveInvite = payload; }

        public void SetPayload(SlaveInviteResponseMessage payload) { slaveInviteResponse = payload; }

        public void SetPayload(DecoderFeedbackMessage payload) { decoderFeedback = payload; }

        public void SetPayload(RawRTPPacketMessage payload) { rawRTPPacket = payload; }

        /// <summary>
        /// Decoder feedback is the only payload this class lets a caller read back.
        /// </summary>
        public DecoderFeedbackMessage GetDecoderFeedback() { return decoderFeedback; }
    }

    /// <summary>
    /// Written ahead of every ControlMessage; carries the length of the serialized message.
    /// </summary>
    [ProtoContract]
    public class EventHeader
    {
        [ProtoMember(1)]
        private uint length;

        public void SetLength(uint value) { length = value; }

        public uint GetLength() { return length; }
    }

    [ProtoContract]
    public class DecoderFeedbackMessage
    {
        [ProtoMember(1)]
        private int requestType;

        public void SetRequestType(int type) { requestType = type; }

        public int GetRequestType() { return requestType; }
    }

    /// <summary>
    /// These payload types declare no members, so each serializes as an empty message; once set,
    /// they still mark their field as present.
    /// </summary>
    [ProtoContract]
    public class MouseEventMessage { }

    [ProtoContract]
    public class KeyboardEventMessage { }

    [ProtoContract]
    public class SessionInitMessage { }

    [ProtoContract]
    public class PeersMessage { }

    [ProtoContract]
    public class SlaveEventMessage { }

    [ProtoContract]
    public class ChangeOfControlMessage { }

    [ProtoContract]
    public class CursorImageUpdateMessage { }

    [ProtoContract]
    public class WindowStateChangedMessage { }

    [ProtoContract]
    public class SlaveSessionAnalyticsMessage { }

    [ProtoContract]
    public class SlaveInviteMessage { }

    [ProtoContract]
    public class SlaveInviteResponseMessage { }

    [ProtoContract]
    public class RawRTPPacketMessage { }

    public interface IFBConnectionRTPDelegate { }
}
