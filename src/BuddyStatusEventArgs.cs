/*
 * Event data carrying one BuddyInfo, set by the constructor and replaceable through Buddy. Dispose
 * follows the usual pattern with an empty ReleaseResources.
 */
using System;

 public class BuddyStatusEventArgs : EventArgs, IDisposable
{
	public BuddyStatusEventArgs(AppSharingClasses.BuddyInfo a_CommandSender)
	{
		Buddy = a_CommandSender;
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

	public AppSharingClasses.BuddyInfo Buddy { get; set; }

}
