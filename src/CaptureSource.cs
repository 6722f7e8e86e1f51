/*
 * Finds the capture source whose Bounds contain a point. It scans GetCaptureSources in order and
 * returns the first match, or null when none contains the point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using static Module1;

public partial class CaptureSource : IDisposable
{
    public unsafe NativeDc* NativeRegion;

    public unsafe NativeNode2* NativeSurface;

    public Rect Bounds;

    public unsafe NativeRect* NativeBounds;

    public int Index;

    public static CaptureSource FindRegionUnderWindow(Window window)
    {
        System.Drawing.Point point = default(System.Drawing.Point);
        // The window's centre is truncated to whole units. For example, Left 100 and Width 801
        // give 100 + 400.5 = 500.5, which becomes 500.
        point.X = (int)(window.Left + window.Width * 0.5);
        point.Y = (int)(window.Top + window.Height * 0.5);
        // Where sources overlap, the one listed first by GetCaptureSources wins.
        foreach (CaptureSource current in GetCaptureSources())
        {
            if (current.Bounds.Contains(point.X, point.Y))
            {
                return current;
            }
        }
        return null;
    }

    public static CaptureSource FindRegionAt(System.Drawing.Point point)
    {
        foreach (CaptureSource current in GetCaptureSources())
        {
            if (current.Bounds.Contains(point.X, point.Y))
            {
                return current;
            }
        }
        return null;
    }

    /// <summary>
    /// There is nothing to release; Dispose only suppresses finalization.
    /// </summary>
    protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }
}
