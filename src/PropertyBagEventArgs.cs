/*
 * Carries event data to handlers in one of two shapes: a received Hashtable, or an event type with
 * its arguments and two timestamps, an int and a double. All properties stay settable after
 * construction.
 */
using System;

public class PropertyBagEventArgs : EventArgs, IDisposable
{
	/// <summary>
	/// Sets only ReceivedEvent, so EventType and EventArguments stay null and both timestamps stay
	/// 0.
	/// </summary>
	public PropertyBagEventArgs(System.Collections.Hashtable a_hashtableReceivedEvent)
	{
		ReceivedEvent = a_hashtableReceivedEvent;
	}

	/// <summary>
	/// Leaves ReceivedEvent null, so handlers can tell the two shapes apart by whether it or
	/// EventType is set.
	/// </summary>
	public PropertyBagEventArgs(string a_eventType, object a_eventArgs, int a_timestamp, double a_timestamp64)
	{
		EventType = a_eventType;
		EventArguments = a_eventArgs;
		Timestamp = a_timestamp;
		Timestamp64 = a_timestamp64;
	}

	private void ReleaseResources()
	{
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseResources();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	private string eventType;

	private object eventArguments;

	private int timestamp;

	private double timestamp64;

	private System.Collections.Hashtable receivedEvent;

	public string EventType
	{
		get
		{
			return this.eventType;
		}

		set
		{
			this.eventType = value;
		}
	}

	public object EventArguments
	{
		get
		{
			return this.eventArguments;
		}

		set
		{
			this.eventArguments = value;
		}
	}

	public int Timestamp
	{
		get
		{
			return this.timestamp;
		}

		set
		{
			this.timestamp = value;
		}
	}

	public double Timestamp64
	{
		get
		{
			return this.timestamp64;
		}

		set
		{
			this.timestamp64 = value;
		}
	}

	public System.Collections.Hashtable ReceivedEvent
	{
		get
		{
			return this.receivedEvent;
		}

		set
		{
			this.receivedEvent = value;
		}
	}

}
