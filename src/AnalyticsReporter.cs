using System;

public partial class AnalyticsReporter : AnalyticsListener
{
	public static readonly AnalyticsReporter Instance = new AnalyticsReporter();

	private IAnalyticsObserver observer;

	private System.Collections.Generic.List<Analytics.EventRecord> pendingEvents;
	private bool sending;

	public AnalyticsReporter() : base()
	{
		sending = false;
		pendingEvents = new System.Collections.Generic.List<Analytics.EventRecord>();
		
		var timer = new System.Timers.Timer();
		// Every 300000 ms (5 minutes) the timer calls SendEvents() on the shared Instance, not on this
		// object. The timer fires on a thread-pool thread.
		timer.Elapsed += new System.Timers.ElapsedEventHandler(AnalyticsReporter.OnTimerElapsed);
			
		timer.Interval = 300000;
        timer.Enabled = true;
	}
	
	public void Report(AnalyticsEventArgs eventArgs)
	{
		this.Record(eventArgs, null);
	}
	
	public static void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
	{
		Instance.SendEvents();
	}
	
	/// <summary>
	/// Replaces the queue's events, which were just sent, by those recorded during the send,
	/// starts a fresh pending list, and then persists.
	/// </summary>
	public virtual void OnRequestSucceeded()
	{
		Console.WriteLine("analytics request succeeded");

		EventQueue queue = EventQueue.Instance;
		queue.Events = pendingEvents;
		
		pendingEvents = new System.Collections.Generic.List<Analytics.EventRecord>();
		queue.Persist();
		
		// Clearing this flag lets the next send go ahead. Both the success path and the failure
		// path clear it.
		sending = false;
		
		IAnalyticsObserver currentObserver = Observer;
		if (currentObserver != null)
		{
			currentObserver.AnalyticsRequestSuccessful();
		}
	}
	
	/// <summary>
	/// Pending events are kept as they are, so the next send can retry them. Only the queue is
	/// persisted.
	/// </summary>
	public virtual void OnRequestFailed()
	{
		Console.WriteLine("analytics request failed!");
		sending = false;
		
		EventQueue.Instance.Persist();
		
		IAnalyticsObserver currentObserver = Observer;
		if (currentObserver != null)
		{
			currentObserver.AnalyticsRequestFailed();
		}
	}

	public IAnalyticsObserver Observer
	{
		get
		{
			return observer;
		}

		set
		{
			observer = value;
		}
	}

	private string GetUserId()
	{
		AppSharingSettings.Properties.Settings settings = AppSharingSettings.Properties.Settings.Default;
		if (settings.Username != null)
		{
			return settings.Username;
		}
		return this.GetMachineUserName();
	}

	/// <summary>
	/// Whole seconds since the Unix epoch in UTC. The fraction is dropped; for example, 1.7 seconds
	/// past a second becomes that second.
	/// </summary>
	private double GetUnixTime()
	{
		DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		TimeSpan elapsed = (DateTime.UtcNow - epoch);
		return Math.Floor(elapsed.TotalSeconds);
	}



}
