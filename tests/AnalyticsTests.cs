/*
 * Runs the analytics reporter against a local AnalyticsCollector. Each test triggers a send by
 * calling AnalyticsReporter.OnTimerElapsed directly. The class is registered as the reporter's
 * observer and turns its success and failure callbacks into events the tests wait on. The
 * constructor and Dispose reset the shared settings and the EventQueue singleton, so each test
 * starts with no queued or persisted events and with the URL aimed at the collector.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Analytics;
using AppSharingSettings.Properties;
using Xunit;

public class AnalyticsTests : IAnalyticsObserver, IDisposable
{
    /// <summary>
    /// Set from the observer callbacks. The tests wait on them with a ten-second limit instead of
    /// assuming the send has finished when OnTimerElapsed returns.
    /// </summary>
    private readonly ManualResetEvent succeeded = new ManualResetEvent(false);
    private readonly ManualResetEvent failed = new ManualResetEvent(false);
    private readonly AnalyticsCollector collector = new AnalyticsCollector(0);

    public AnalyticsTests()
    {
        Settings.Default.UnrecordedAnalyticsEvents = null;
        Settings.Default.Username = null;
        Settings.Default.AnalyticsUrl = collector.Url;
        EventQueue.Instance.Events.Clear();
        // Registers this instance so the reporter's callbacks reach the two events above.
        AnalyticsReporter.Instance.Observer = this;
    }

    public void Dispose()
    {
        AnalyticsReporter.Instance.Observer = null;
        collector.Stop();
        // Restores the URL from the setting's declared default so later tests do not keep pointing
        // at the stopped collector.
        Settings.Default.AnalyticsUrl = (string)Settings.Default.Properties["AnalyticsUrl"].DefaultValue;
        Settings.Default.UnrecordedAnalyticsEvents = null;
        EventQueue.Instance.Events.Clear();
    }

    void IAnalyticsObserver.AnalyticsRequestSuccessful() { succeeded.Set(); }

    void IAnalyticsObserver.AnalyticsRequestFailed() { failed.Set(); }

    private static EventRecordBatch Batch(byte[] body)
    {
        // Decodes one request body received by the collector as a protobuf EventRecordBatch.
        return ProtoBuf.Serializer.Deserialize<EventRecordBatch>(new MemoryStream(body));
    }

    [Fact]
    public void ReportedEventsReachTheCollectorInOneBatch()
    {
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.KeyFrameRequested);
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.BitrateSet);
        AnalyticsReporter.OnTimerElapsed(null, null);

        Assert.True(succeeded.WaitOne(10000));
        EventRecordBatch batch = Batch(Assert.Single(collector.Received));
        Assert.Equal(new[] { AnalyticsEventArgs.KeyFrameRequested, AnalyticsEventArgs.BitrateSet }, batch.Events.Select(e => e.Event).ToArray());
        Assert.All(batch.Events, e => Assert.Equal(EventQueue.Instance.SessionId, e.SessionId));
        // No Username set: the user id falls back to the logged-on user.
        Assert.All(batch.Events, e => Assert.Equal(Environment.UserName, e.UserId));
        Assert.Empty(EventQueue.Instance.Events);
        // A fresh EventQueue reads the persisted setting, so an empty result shows the sent events
        // were removed from storage as well as from memory.
        Assert.Empty(new EventQueue().Events);
    }

    [Fact]
    public void FailedSendKeepsTheEventsForTheNextSend()
    {
        // Stopping the collector at once leaves a URL with nothing serving it, so the send is
        // expected to fail.
        AnalyticsCollector closed = new AnalyticsCollector(0);
        closed.Stop();
        Settings.Default.AnalyticsUrl = closed.Url;
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.KeyFrameForced);
        AnalyticsReporter.OnTimerElapsed(null, null);

        Assert.True(failed.WaitOne(10000));
        Assert.Single(EventQueue.Instance.Events);
        Assert.Single(new EventQueue().Events);

        // Once the URL points back at the live collector, the next send carries the event kept
        // from the failed attempt, alone in one batch.
        Settings.Default.AnalyticsUrl = collector.Url;
        AnalyticsReporter.OnTimerElapsed(null, null);
        Assert.True(succeeded.WaitOne(10000));
        EventRecordBatch batch = Batch(Assert.Single(collector.Received));
        Assert.Equal(AnalyticsEventArgs.KeyFrameForced, Assert.Single(batch.Events).Event);
    }

    [Fact]
    public void PersistedEventsAreRestoredAndBadTextIsHandled()
    {
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.FrameRateSet);
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.KeyFrameRequested);
        // Persist writes the queue to the settings. A new EventQueue built from them must hold the
        // same event, user, time and session values in the same order.
        EventQueue.Instance.Persist();
        Assert.Equal(
            EventQueue.Instance.Events.Select(e => (e.Event, e.UserId, e.Time, e.SessionId)),
            new EventQueue().Events.Select(e => (e.Event, e.UserId, e.Time, e.SessionId)));

        // This is valid Base64 of text that is not XML, and the test expects an empty queue
        // instead of an exception.
        Settings.Default.UnrecordedAnalyticsEvents = Convert.ToBase64String(Encoding.UTF8.GetBytes("not <xml"));
        Assert.Empty(new EventQueue().Events);

        Settings.Default.UnrecordedAnalyticsEvents = "not Base64!";
        // Text that is not Base64 at all is expected to make the constructor throw
        // FormatException.
        Assert.Throws<FormatException>(() => new EventQueue());
    }
}
