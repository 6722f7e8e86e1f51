using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class CaptureSource
{
    public unsafe delegate int MonitorEnumProc(IntPtr monitor, NativeDc* dc, NativeRect* rect, IntPtr data);

    /// <summary>
    /// One source per monitor of the desktop, in the desktop's order: Bounds is the monitor's
    /// rectangle as GetMonitorRect gives it, NativeBounds a native copy of its rectangle.
    /// </summary>
    public static unsafe List<CaptureSource> GetCaptureSources()
    {
        List<CaptureSource> sources = new List<CaptureSource>();
        MonitorEnumProc callback = (monitor, dc, rect, data) =>
        {
            CaptureSource source = new CaptureSource();
            source.NativeBounds = (NativeRect*)Module1.a(16u);
            Buffer.MemoryCopy(rect, source.NativeBounds, 16, 16);
            source.Bounds = DisplayMetrics.GetMonitorRect(monitor);
            source.Index = sources.Count;
            sources.Add(source);
            return 1;
        };
        Module1.EnumDisplayMonitors(null, null, (void*)Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
        GC.KeepAlive(callback);
        return sources;
    }
}
