/*
 * Carries a message and its detail text to event handlers, and both can be set after construction.
 */
using System;

 public class TextEventArgs : EventArgs, IDisposable
{
	/// <summary>
	/// a_sender is accepted but not stored: only the message and the detail are kept.
	/// </summary>
	public TextEventArgs(string a_message, object a_sender, string a_detail)
	{
		Message = a_message;
		Detail = a_detail;
	}

	public string Detail { get; set; }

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

	private string message;

	public string Message
	{
		get
		{
			return this.message;
		}

		set
		{
			this.message = value;
		}
	}


}
