using System;
using System.Windows;

public partial class DisplayMetrics
{
    /// <summary>
    /// The DPI scale (LOGPIXELSX of the screen over 96), computed on the first call and kept in
    /// ScaleFactor.
    /// </summary>
    private static unsafe double GetScaleFactor()
    {
        if (ScaleFactor == -1)
        {
            NativeDc* screen = Module1.GetDC(null);
            ScaleFactor = Module1.GetDeviceCaps(screen, 88) / 96.0;
            Module1.ReleaseDC(null, screen);
        }
        return ScaleFactor;
    }

    /// <summary>
    /// The monitor's rectangle, scaled when osRelative the way GetWidth scales.
    /// </summary>
    private static unsafe Rect GetMonitorRect(IntPtr a_monitorHandle, bool a_osRelative)
    {
        // MONITORINFO, 40 bytes: cbSize, then rcMonitor (left, top, right, bottom) from offset 4.
        int* info = stackalloc int[10];
        info[0] = 40;
        Module1.GetMonitorInfo(a_monitorHandle, info);
        double scale = a_osRelative ? GetScaleFactor() : 1.0;
        int left = (int)(scale * info[1]);
        int top = (int)(scale * info[2]);
        return new Rect(left, top, (int)(scale * info[3]) - left, (int)(scale * info[4]) - top);
    }

    /// <summary>
    /// The handle of the cursor the screen shows now.
    /// </summary>
    internal static unsafe NativeCursorInfo* GetCurrentCursor()
    {
        // CURSORINFO, 24 bytes: cbSize, flags, then the cursor handle at offset 8.
        byte* info = stackalloc byte[24];
        *(int*)info = 24;
        Module1.GetCursorInfo(info);
        return *(NativeCursorInfo**)(info + 8);
    }
}
