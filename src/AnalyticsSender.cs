using System;
using System.IO;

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
			if (task.Result.IsSuccessStatusCode)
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
