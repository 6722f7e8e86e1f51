/*
 * Keeps a session id and a list of analytics event records, saved across runs as Base64 of the
 * list's DataContract XML in the UnrecordedAnalyticsEvents setting. Construction creates a new
 * random session id and then loads the saved list; Persist writes the current list back and saves
 * the settings.
 */
using System;
using System.IO;

public class EventQueue
{
	public static readonly EventQueue Instance = new EventQueue();
	
	private string sessionId;
	private System.Collections.Generic.List<Analytics.EventRecord> events;

	private AppSharingSettings.Properties.Settings settings;

	public string SessionId
	{
		get
		{
			return this.sessionId;
		}

		set
		{
			this.sessionId = value;
		}
	}

	public System.Collections.Generic.List<Analytics.EventRecord> Events
	{
		get
		{
			return this.events;
		}

		set
		{
			this.events = value;
		}
	}

	public EventQueue()
	{
		settings = AppSharingSettings.Properties.Settings.Default;
		Guid guid = System.Guid.NewGuid();
		this.sessionId = guid.ToString();
		
		// Runs after settings is assigned, since Restore reads from it.
		this.Restore();
	}
	
	public void Persist()
	{
		MemoryStream stream = new MemoryStream();
    	new System.Runtime.Serialization.DataContractSerializer(typeof(System.Collections.Generic.List<Analytics.EventRecord>)).WriteObject(stream, events);
      	settings.UnrecordedAnalyticsEvents = System.Convert.ToBase64String(stream.ToArray());
      	settings.Save();
		
	}
	
	public void Restore()
	{
		string stored = settings.UnrecordedAnalyticsEvents;
		object restored = null;
		// A null or empty setting, an XML or serialization error, or a stored object that is not a
		// list of EventRecord all leave events as a new empty list.
		if(stored != null && stored.Length > 0)
		{
			try
			{
          		System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Convert.FromBase64String(stored));
            	restored = new System.Runtime.Serialization.DataContractSerializer(typeof(System.Collections.Generic.List<Analytics.EventRecord>)).ReadObject(stream);
			}
			catch (System.Runtime.Serialization.SerializationException)
			{
				restored = null;
			}
			catch (System.Xml.XmlException)
			{
				restored = null;
			}
 		}
        
        System.Collections.Generic.List<Analytics.EventRecord> restoredEvents = restored as System.Collections.Generic.List<Analytics.EventRecord>;
         events = restoredEvents;
         
         if (restoredEvents == null)
         {
         	events = new System.Collections.Generic.List<Analytics.EventRecord>();
		}
	}

}
