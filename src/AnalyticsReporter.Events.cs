using System;

/// <summary>
/// The analytics events the library reports. Despite its name this is an enum: each value names
/// the call that reports it.
/// </summary>
public enum AnalyticsEventArgs
{
    /// <summary>RTPClientInterface.RequestKeyFrame sent a key frame request.</summary>
    KeyFrameRequested,
    /// <summary>VideoEncoder.SetBitrate.</summary>
    BitrateSet = 74,
    /// <summary>VideoEncoder.SetFrameRate.</summary>
    FrameRateSet = 75,
    /// <summary>VideoEncoder.ForceKeyFrame for a throughput-critical key frame.</summary>
    KeyFrameForced = 80
}

/// <summary>
/// What AnalyticsSender calls back when a post finishes.
/// </summary>
public interface AnalyticsListener
{
    void OnRequestSucceeded();

    void OnRequestFailed();
}

/// <summary>
/// Told by AnalyticsReporter how each send ended.
/// </summary>
public interface IAnalyticsObserver
{
    void AnalyticsRequestSuccessful();

    void AnalyticsRequestFailed();
}

public partial class AnalyticsReporter
{
    /// <summary>
    /// Records one event. While a send is under way the queue's list is the one being sent, and a
    /// success replaces it, so the event waits in pendingEvents instead. The second argument is
    /// not read.
    /// </summary>
    private void Record(AnalyticsEventArgs eventArgs, object data)
    {
        Analytics.EventRecord record = new Analytics.EventRecord();
        record.Event = eventArgs;
        record.UserId = this.GetUserId();
        record.Time = this.GetUnixTime();
        record.SessionId = EventQueue.Instance.SessionId;

        if (sending)
        {
            pendingEvents.Add(record);
        }
        else
        {
            EventQueue.Instance.Events.Add(record);
        }
    }

    /// <summary>
    /// Sends every unsent event in one batch, unless a send is already under way. Events that
    /// waited in pendingEvents during an earlier, failed send join the queue first.
    /// </summary>
    private void SendEvents()
    {
        if (sending)
        {
            return;
        }
        sending = true;

        EventQueue queue = EventQueue.Instance;
        queue.Events.AddRange(pendingEvents);
        pendingEvents = new System.Collections.Generic.List<Analytics.EventRecord>();

        Analytics.EventRecordBatch batch = new Analytics.EventRecordBatch();
        batch.Events = queue.Events;

        AnalyticsSender.Listener = this;
        new AnalyticsSender().SendEvent(batch);
    }

    /// <summary>
    /// The user id when no Username is set: the name of the user logged on to this machine.
    /// </summary>
    private string GetMachineUserName()
    {
        return Environment.UserName;
    }
}
