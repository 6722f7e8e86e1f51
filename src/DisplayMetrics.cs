/*
 * Converts between device pixels and DPI-scaled values, using one scale factor that GetScaleFactor
 * computes on first use and caches in ScaleFactor. Screen width, height and monitor rectangles are
 * multiplied by that factor when osRelative is true, while ScaleRect divides a window rectangle by
 * it.
 */
using System;
using System.Windows;

public partial class DisplayMetrics
{
	/// <summary>
	/// -1 means not yet computed; any other value, including one assigned from outside, is returned
	/// as is, so a DPI change after the first call is not picked up.
	/// </summary>
	public static double ScaleFactor = -1;
    

        /// <summary>Convert pixel count to a logical measure, depending on dpi</summary>
        public unsafe static int ScaleRect(NativeDrawContext* a_context, NativeRect* a_r)
        {
            int result = Module1.GetWindowRect(a_context, a_r);
            // The rectangle is read as four ints, each divided and truncated in place: with scale
            // 1.5 an edge of 301 becomes 200.
            int* values = (int*)a_r;
            
            values[3] = (int)(values[3] / GetScaleFactor());
            values[1] = (int)(values[1] / GetScaleFactor());
            values[0] = (int)(values[0] / GetScaleFactor());
            values[2] = (int)(values[2] / GetScaleFactor());
            
            return result;
        }


     public static Rect GetMonitorRect(IntPtr a_monitorHandle)
     {
         return GetMonitorRect(a_monitorHandle, true);
     }
     
          /// <summary>
        /// Gets the size of the primary monitor.
        /// </summary>
        public static Rect GetPrimaryRect()
        {
            return GetScreenRect(true);
        }
        
                /// <summary>
        /// Gets the rectangle of the primary screen.
        /// </summary>
        /// <returns>
        /// rectangle or Rect.Empty
        ///  </returns>
        public static Rect GetScreenRect(bool a_osRelative)
        {
            int width, height;
            if (a_osRelative)
            {

                width = GetWidth(true);
                height = GetHeight(true);
            }
            else
            {
                width = GetWidth(false);
                height = GetHeight(false);
            }


            // A negative width or height yields Rect.Empty; a zero one still gives a zero-sized
            // Rect at the origin.
            if (width >= 0 && height >= 0)
            {
                return new Rect(0.0, 0.0, width, height);
            }
            return Rect.Empty;
        }
     
     public static int GetWidth(bool a_osRelative)
	 {
	     if (a_osRelative)
	     {
	         double metric = Module1.GetSystemMetrics(0);
	         // Truncated after scaling: metric 1366 at scale 1.25 gives 1707.
	         return (int)(GetScaleFactor() * metric);
	     }
	     else
	     {
	         return Module1.GetSystemMetrics(0);
	     }
	 }
	
	public static int GetHeight(bool a_osRelative)
	{
	    if (a_osRelative)
	    {
	        double metric = Module1.GetSystemMetrics(1);
	        return (int)(GetScaleFactor() * metric);
	    }
	    else
	    {
	        return Module1.GetSystemMetrics(1);
	    }
	}
	
     public static void SetDpiAware()
     {
     	Module1.SetProcessDpiAwareness(1);
	 }
}
