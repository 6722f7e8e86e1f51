using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Analytics
{
    /// <summary>
    /// One recorded analytics event. EventQueue keeps lists of these with the DataContract
    /// serializer, and AnalyticsSender posts them with protobuf-net inside an EventRecordBatch.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class EventRecord
    {
        private AnalyticsEventArgs eventType;
        private string userId;
        private double time;
        private string sessionId;

        [DataMember(Order = 1)]
        [ProtoMember(1)]
        public AnalyticsEventArgs Event
        {
            get { return eventType; }
            set { eventType = value; }
        }

        [DataMember(Order = 2)]
        [ProtoMember(2)]
        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch (UTC) when the event was recorded.
        /// </summary>
        [DataMember(Order = 3)]
        [ProtoMember(3)]
        public double Time
        {
            get { return time; }
            set { time = value; }
        }

        [DataMember(Order = 4)]
        [ProtoMember(4)]
        public string SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }
    }

    /// <summary>
    /// The object that AnalyticsSender.SendEvent posts: the events of one send.
    /// </summary>
    [ProtoContract]
    public class EventRecordBatch
    {
        private List<EventRecord> events;

        [ProtoMember(1)]
        public List<EventRecord> Events
        {
            get { return events; }
            set { events = value; }
        }
    }
}
