using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;

internal partial class Module1
{

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeEncodedPointers()
	{
		int result = 0;
		if (Module1.y() == true)
		{
			// Each allocated block is 128 bytes, and 32 is that size divided by the 4-byte width
			// the list nodes use for their pointers (128 / 4 = 32).
			IntPtr block = Marshal.AllocHGlobal(128);
			// Only the encoded form of the block address is stored. r7 starts out equal to r6, so
			// both point at the empty start of the block.
			Module1.r6 = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.r7 = Module1.r6;
			Module1.r4 = 32u;
			result = 1;
		}
		return result;
	}

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeSecondaryPointers()
	{
		// This returns 1 whether or not y() allowed the allocation, unlike
		// InitializeEncodedPointers, which returns 0 when nothing was allocated.
		if (Module1.y() == true)
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			Module1.r3 = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.r5 = Module1.r3;
			Module1.r2 = 32u;
		}
		return 1;
	}

    /// <summary>
    /// Node layout is two 4-byte fields: the next pointer at offset 0 and the tag pointer at offset
    /// 4. Pointers are truncated to int, so this layout holds only for 32-bit addresses.
    /// </summary>
    internal static unsafe NativeNode* InitNode(NativeNode* node, NativeNode* next, NativeTag* tag)
    {
        *(int*)node = ((int)next);
        *(int*)((long)node + 4) = ((int)tag);
        return node;
    }

    /// <summary>
    /// Pops nodes off the list headed by sc until it is empty. The head argument is not read. Each
    /// node is unlinked before it is freed, so sc never refers to freed memory.
    /// </summary>
    internal static unsafe void ReleaseFreeList(NativeNodeHead* head)
    {
        if (Module1.sc != null)
        {
            do
            {
                NativeNode* node = Module1.sc;
                // Read the next link before a() and c() run on the node, because its memory cannot
                // be read after c() frees it.
                Module1.sc = (NativeNode*)(*(int*)Module1.sc);
                Module1.a(node);
                Module1.c((void*)node);
            }
            while (Module1.sc != null);
        }
    }

    /// <summary>
    /// Bit 0 of flags decides whether the node memory is freed as well. In both cases the same
    /// pointer is returned.
    /// </summary>
    internal static unsafe void* ReleaseNode(NativeNode* node, uint flags)
    {
        Module1.a(node);
        if ((flags & 1u) != 0u)
        {
            Module1.c((void*)node);
        }
        return (void*)node;
    }

    internal static unsafe void RegisterCleanup()
    {
        Module1.b((delegate*<void>)(&Module1.r));
    }

    /// <summary>
    /// Pushes a new 8-byte node at the head of sc, linking it to the old head and storing the tag.
    /// If allocation returns null, sc becomes null and the rest of the list is no longer reachable
    /// from sc.
    /// </summary>
    internal static unsafe void PushFreeNode(NativeTag* tag)
    {
        NativeNode* ptr = (NativeNode*)Module1.b(8u);
        NativeNode* node;
        bool completed = false;
        try
        {
            if (ptr != null)
            {
                *(int*)ptr = (int)Module1.sc;
                *(int*)((long)ptr + 4) = (int)tag;
                node = ptr;
                completed = true;
            }
            else
            {
                node = null;
                completed = true;
            }
        }
        finally
        {
            // This frees the allocation only if the try block exited with an exception before it
            // set completed.
            if (!completed)
            {
                Module1.c((void*)ptr);
            }
        }
        Module1.sc = node;
    }

    [DebuggerStepThrough()]
    internal static ModuleHandle GetOwnModuleHandle()
    {
        return typeof(ModuleAnchor).Module.ModuleHandle;
    }

     [System.Security.SecurityCritical(), DebuggerStepThrough()]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = Module1.GetOwnModuleHandle();
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return unchecked((delegate*<void*>)functionPointer.ToPointer());
    }
}

internal class ConfigFlags
{
	/// <summary>
	/// This is a shared mutable static that starts out true. Any code can change it at run time.
	/// </summary>
	public static bool IsEnabled = true;

}

    /// <summary>
    /// Disposes every item that implements IDisposable, in insertion order. Other items are
    /// skipped, and the list itself is not cleared.
    /// </summary>
    internal class DisposableList : IDisposable
	{
		internal readonly System.Collections.Generic.LinkedList<object> Disposables = new System.Collections.Generic.LinkedList<object>();

		private void DisposeAll()
		{
			System.Collections.Generic.LinkedList<object>.Enumerator enumerator = Disposables.GetEnumerator();
			object item;
			if (enumerator.MoveNext())
			{
				do
				{
					item = enumerator.Current;
					if (item is IDisposable)
					{
						((IDisposable)item).Dispose();
					}
				}
				while (enumerator.MoveNext());
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeAll();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

	}

    public unsafe class NativeHandleHolder : IDisposable
    {
        public enum HandleKind
        {
            Default = 0,
            Primary = 1,
            Secondary = 2,
            Tertiary = 3
        }

        protected unsafe NativeHandleBlock* nativeHandle;
        public static void Shutdown()
        {
            Module1.p();
        }

        /// <summary>
        /// The handle field is not set to null after release, so a second Dispose would run a() and
        /// c() again on the same block.
        /// </summary>
        private unsafe void ReleaseHandle()
        {
            NativeHandleBlock* handle = this.nativeHandle;
            if (handle != null)
            {
                Module1.a(handle);
                Module1.c((void*)handle);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseHandle();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

[StructLayout(LayoutKind.Sequential, Size = 24)]

public unsafe struct NativeBuffer2
{

     [SpecialName()]
	public static unsafe void CopyFrom(NativeBuffer2* target, NativeBuffer2* source)
	{
		*(int*)((long)target + 16) = 0;
		*(int*)((long)target + 20) = 0;
		Module1.a(target, false, 0u);
		Module1.b(target, source, 0u, uint.MaxValue);
	}

     [SpecialName()]
	public static unsafe void Release(NativeBuffer2* target)
	{
		Module1.a(target, true, 0u);
	}

}
    
#region "EventRecordBatch"
    
public class AnalyticsSender
{
	private static AnalyticsListener listener;

	public static AnalyticsListener Listener
	{
		get
		{
			return listener;
		}

		set
		{
			listener = value;
		}
	}
	
	/// <summary>
	/// Serializes o with protobuf-net and posts it asynchronously. Only the continuation sees the
	/// result, so this method never blocks or throws because of the response; the client is
	/// disposed once the continuation has run.
	/// </summary>
	public void SendEvent(object o)
	{
		Console.WriteLine("sending message async...");
		
		System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler();
		handler.UseProxy = false;
		
		var client = new System.Net.Http.HttpClient(handler);
		var stream = new MemoryStream();
		ProtoBuf.Serializer.Serialize(stream, o);
		stream.Position = 0;
		
		var contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-binary");
  		
  		var content = new System.Net.Http.StreamContent(stream);
		content.Headers.ContentType = contentType;
		
		System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> task = client.PostAsync(AppSharingSettings.Properties.Settings.Default.AnalyticsUrl, content);
		System.Action<System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage>> callback = HandleResponse;
		task.ContinueWith(callback).ContinueWith(done => client.Dispose());
	}

	 /// <summary>
	 /// Runs on a thread-pool thread after the post finishes. The listener must be set beforehand,
	 /// or this throws NullReferenceException. A network failure surfaces from task.Result as an
	 /// AggregateException, and it is reported as a failure.
	 /// </summary>
	 public static void HandleResponse(System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> task)
	{
		Console.WriteLine("handle message response");
		
		try
		{
			bool succeeded = task.Result.IsSuccessStatusCode;
        	if(succeeded == true)
        	{
				listener.OnRequestSucceeded();
			}
			else
			{
				listener.OnRequestFailed();
			}
			
		}
		catch (AggregateException e)
		{
			listener.OnRequestFailed();
		}
	}
}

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
		// Every 300000 ms (5 minutes) the timer calls g() on the shared Instance, not on this
		// object. The timer fires on a thread-pool thread.
		timer.Elapsed += new System.Timers.ElapsedEventHandler(AnalyticsReporter.OnTimerElapsed);
			
		timer.Interval = 300000;
        timer.Enabled = true;
	}
	
	public void Report(AnalyticsEventArgs eventArgs)
	{
		this.a(eventArgs, null);
	}
	
	public static void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
	{
		Instance.g();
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
		return this.h();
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




/// <summary>
/// Holds analytics events that have not been sent. They are saved in user settings as Base64 text
/// of a DataContract XML list, so they survive restarts.
/// </summary>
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

	/// <summary>
	/// Each process gets a new random session id. Unsent events are restored from settings during
	/// construction.
	/// </summary>
	public EventQueue()
	{
		settings = AppSharingSettings.Properties.Settings.Default;
		Guid guid = System.Guid.NewGuid();
		this.sessionId = guid.ToString();
		
		this.Restore();
	}
	
	public void Persist()
	{
		MemoryStream stream = new MemoryStream();
    	new System.Runtime.Serialization.DataContractSerializer(typeof(System.Collections.Generic.List<Analytics.EventRecord>)).WriteObject(stream, events);
      	settings.UnrecordedAnalyticsEvents = System.Convert.ToBase64String(stream.ToArray());
      	settings.Save();
		
	}
	
	/// <summary>
	/// If the setting is missing, empty, or corrupt, the queue starts empty and no exception is
	/// thrown. Invalid Base64 raises FormatException, which is not caught here.
	/// </summary>
	public void Restore()
	{
		string stored = settings.UnrecordedAnalyticsEvents;
		object restored = null;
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

#endregion
