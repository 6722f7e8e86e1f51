/*
 * Holds the monitor on the given object from construction until Dispose, for use in a using block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

public class LogSnapshot : IDisposable
{
    private object lockObject;

    public LogSnapshot(object target)
    {
        lockObject = target;
        Monitor.Enter(lockObject);
    }

    protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            // This must run on the constructing thread; Monitor.Exit throws
            // SynchronizationLockException on any other thread.
            Monitor.Exit(lockObject);
        }
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }
}
