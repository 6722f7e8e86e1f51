using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows;

public partial class DisplayMetrics
{
	/// <summary>
	/// -1 means the scale factor has not been computed yet.
	/// </summary>
	public static double ScaleFactor = -1;
    

        /// <summary>Convert pixel count to a logical measure, depending on dpi</summary>
        public unsafe static int ScaleRect(NativeDrawContext* a_context, NativeRect* a_r)
        {
            int result = Module1.a(a_context, a_r);
            int* values = (int*)a_r;
            
            values[3] = (int)(values[3] / b());
            values[1] = (int)(values[1] / b());
            values[0] = (int)(values[0] / b());
            values[2] = (int)(values[2] / b());
            
            return result;
        }


     public static Rect GetMonitorRect(IntPtr a_monitorHandle)
     {
         return a(a_monitorHandle, true);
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
            if (a_osRelative == true)
            {

                width = GetWidth(true);
                height = GetHeight(true);
            }
            else
            {
                width = GetWidth(false);
                height = GetHeight(false);
            }


            // Rect.Empty is returned only when a width or height is negative. A zero size still
            // produces a rectangle.
            if (width >= 0 && height >= 0)
            {
                Rect result = new Rect(0.0, 0.0, width, height);
                return result;
            }
            return Rect.Empty;
        }
     
     public static int GetWidth(bool a_osRelative)
	 {
	     if (a_osRelative == true)
	     {
	         double metric = Module1.c(0);
	         // Multiplies by the scale, then truncates. For example, a metric of 1280 at scale 1.5
	         // gives 1920.
	         return (int)(b() * metric);
	     }
	     else
	     {
	         return Module1.c(0);
	     }
	 }
	
	public static int GetHeight(bool a_osRelative)
	{
	    if (a_osRelative == true)
	    {
	        double metric = Module1.c(1);
	        return (int)(b() * metric);
	    }
	    else
	    {
	        return Module1.c(1);
	    }
	}
	
     public static void SetDpiAware()
     {
     	Module1.b(1);
	 }
}


    public unsafe partial class CursorListener : IDisposable
    {
        private ValueType cursorSize;

        private ICursorSink sink;
        private unsafe byte* buffer;
        private Thread thread;
        private unsafe NativeCursorInfo* lastCursor;
        private ValueType hotspot;

        private bool running;
        private unsafe NativeCursorInfo* arrowCursor;
        private unsafe NativeCursorInfo* currentCursor;

        public unsafe CursorListener(ICursorSink a_sink)
        {
            // 18432-byte native scratch buffer for cursor image data.
            buffer = (byte*)Module1.c(18432u);
            
            Size value2 = new Size();
            this.cursorSize = value2;

            Point value = new Point();
            this.hotspot = value;
            
            

            this.sink = a_sink;
            this.thread = new Thread(new ThreadStart(this.a));
            this.running = true;
            // 32513 is the standard Win32 IDC_IBEAM resource id, and it is loaded with no module
            // handle.
            this.arrowCursor = Module1.a(0, 32513);
            this.currentCursor = DisplayMetrics.c();
            this.thread.Start();
        }

        private void Stop()
        {
            Console.WriteLine("CursorListener Stop Called");
            sink = null;
            this.running = false;
            // Waits up to 750 ms (0x2ee) for the worker thread to stop on its own before aborting
            // it.
            if (!this.thread.Join(0x2ee))
            {
                this.thread.Abort();
            }
        }
        

        /// <summary>
        /// First compacts the mask in place from rows of pitch bytes to packed rows of (width+7)/8
        /// bytes, inverting every bit. For width 32, each packed row is 4 bytes. This requires
        /// pitch &gt;= bytesPerRow so that no row overwrites a row not yet read.
        /// </summary>
        private unsafe void ConvertCursorBits(byte* mask, byte* color, int width, int height, int pitch, bool a_isMonocolor)
        {
            int bytesPerRow = (width + 7) / 8;

            byte* sourceRow = mask;
            byte* targetRow = mask;
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < bytesPerRow; column++)
                {
                    targetRow[column] = (byte)~sourceRow[column];
                }
                sourceRow += pitch;
                targetRow += bytesPerRow;
            }

            // A monochrome cursor with no color bitmap stores the AND mask and XOR mask stacked in
            // one bitmap of double height. Halving the height splits them.
            if (color == null)
            {
                height = height / 2;
                byte* andRow = mask;
                byte* xorRow = mask + bytesPerRow * height;
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < bytesPerRow; column++)
                    {
                        byte andBits = andRow[column];
                        byte xorBits = xorRow[column];
                        // Pixels that are clear in both masks are set in both, after the inversion
                        // done above.
                        byte neither = (byte)~(xorBits | andBits);
                        andRow[column] = (byte)(andBits | neither);
                        xorRow[column] = (byte)(neither | xorBits);
                    }
                    andRow += bytesPerRow;
                    xorRow += bytesPerRow;
                }
            }
            else
            {
                // Each row is 4 bytes per pixel, so the stride is already a multiple of 4 and the
                // padding loop never changes it.
                int stride = width << 2;
                while ((stride & 3) != 0)
                {
                    stride++;
                }

                int andOffset = 0;
                // The XOR plane starts straight after the height rows of the AND plane.
                int xorOffset = bytesPerRow * height;
                byte* colorRow = color;
                for (int row = 0; row < height; row++)
                {
                    byte bit = 0x80;
                    byte* pixel = colorRow;
                    for (int x = 0; x < width; x++)
                    {
                        int byteIndex = x >> 3;
                        for (int channel = 0; channel < 4; channel++)
                        {
                            if (channel < 3)
                            {
                                if (a_isMonocolor == false)
                                {
                                    // A color cursor takes the XOR bit and uses it to invert the
                                    // RGB channels.
                                    int invert = (mask[byteIndex + xorOffset] & bit) != 0 ? 0xff : 0;
                                    *pixel = (byte)(*pixel ^ invert);
                                }
                            }
                            else if (a_isMonocolor == true)
                            {
                                *pixel = (byte)((mask[byteIndex + andOffset] & bit) != 0 ? 0xff : 0);
                            }
                            else
                            {
                                *pixel = (byte)(((mask[andOffset + byteIndex] ^ mask[xorOffset + byteIndex]) & bit) != 0 ? 0xff : 0);
                            }
                            pixel++;
                        }

                        bit = (byte)(bit >> 1);
                        // The bit wraps after 8 pixels, at the same point where byteIndex moves to
                        // the next mask byte.
                        if (bit == 0)
                        {
                            bit = 0x80;
                        }
                    }
                    colorRow += stride;
                    xorOffset += bytesPerRow;
                    andOffset += bytesPerRow;
                }
            }
        }

        private ICursorSink Sink
        {
            get
            {
                return sink;
            }

            set
            {
                sink = value;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

public class BuddyEventArgs : EventArgs, IDisposable
{
	public BuddyEventArgs(AppSharingClasses.BuddyInfo a_CommandSender)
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

 public class TextEventArgs : EventArgs, IDisposable
{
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
public class PropertyBagEventArgs : EventArgs, IDisposable
{
	public PropertyBagEventArgs(System.Collections.Hashtable a_hashtableReceivedEvent)
	{
		ReceivedEvent = a_hashtableReceivedEvent;
	}

	public PropertyBagEventArgs(string a_eventType, object a_eventArgs, int a_timestamp, double a_timestamp64)
	{
		EventType = a_eventType;
		EventArguments = a_eventArgs;
		Timestamp = a_timestamp;
		Timestamp64 = a_timestamp64;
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

	private string eventType;

	private object eventArguments;

	private int timestamp;

	private double timestamp64;

	private System.Collections.Hashtable receivedEvent;

	public string EventType
	{
		get
		{
			return this.eventType;
		}

		set
		{
			this.eventType = value;
		}
	}

	public object EventArguments
	{
		get
		{
			return this.eventArguments;
		}

		set
		{
			this.eventArguments = value;
		}
	}

	public int Timestamp
	{
		get
		{
			return this.timestamp;
		}

		set
		{
			this.timestamp = value;
		}
	}

	public double Timestamp64
	{
		get
		{
			return this.timestamp64;
		}

		set
		{
			this.timestamp64 = value;
		}
	}

	public System.Collections.Hashtable ReceivedEvent
	{
		get
		{
			return this.receivedEvent;
		}

		set
		{
			this.receivedEvent = value;
		}
	}

}



	public abstract class ChannelMessage
	{

		public abstract void Open();

		public abstract void Start();

		public abstract void SendBytes(byte[] a_Response);

		public abstract void ReceiveBytes(byte[] a_Response);

		public abstract void SetTimeout(int a_errorCode);

		public abstract void SendText(string a_Message);

		public abstract void Close();

		public ChannelMessage()
		{
			this.id = System.Threading.Interlocked.Increment(ref nextId) - 1;
		}

		static ChannelMessage()
		{
		}

		private static int nextId;

		private int id;

		public int Id
		{
			get
			{
				return this.id;
			}
		}
	}
	

    public unsafe class FileLogger : IDisposable
    {
        protected string logPath;
        protected ushort maxLines;
        protected System.Collections.Generic.LinkedList<string> lines;
        
		/// <summary>
		/// A lazy singleton, locked so that calls from two threads at once create one logger. It
		/// keeps at most 2000 lines in memory.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static FileLogger GetInstance()
		{
			if (instance == null)
			{
				string folderName = "Gallelia";
				instance = new FileLogger(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),folderName,folderName,"Gallelia_Log.txt"), 2000);
			}
			return instance;
		}


		public void LogException(Exception e)
		{
			string message = "\n**********Exception Follows**********\n" + e.ToString();
			
			Append(message);
		}
		
		/// <summary>
		/// Once the maxLines limit is reached, the oldest line is dropped before the new one is
		/// added, so the count never goes above the limit.
		/// </summary>
		public void Append(string message)
		{
            using (LogSnapshot locker = new LogSnapshot(lines))
            {
                if (lines.Count >= maxLines)
                {
                    lines.RemoveFirst();
                }
                lines.AddLast(message);
            }
		}
		
		
		/// <summary>
		/// Overwrites the whole file with the current lines written one after another as UTF-8,
		/// with no separators added. Any exception, including a missing folder, returns false.
		/// </summary>
		public bool SaveToFile()
		{
			using (LogSnapshot locker = new LogSnapshot(lines))
			{
			try
			{
				using (FileStream fs = new FileStream(logPath, FileMode.Create, FileAccess.Write))
				{
				foreach(string message in lines)
				{
					fs.Write(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
				}
	
				fs.Flush();
				fs.Close();
				return true;
				}
			}
			catch (Exception ex)
			{
			}
			return false;
			}
		}
		
		/// <summary>
		/// Returns null if the file cannot be opened or read. A single Read call is relied on to
		/// fill the whole buffer.
		/// </summary>
		public byte [] ReadFromFile()
		{
			try
			{
				using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read))
				{
					byte [] content = new byte[(int)fs.Length];
					fs.Read(content, 0, (int)fs.Length);
					return content;
				}
			}
			catch (Exception ex)
			{
			}
			return null;
		}
		
		protected FileLogger(string a_Path, ushort a_maxSize)
		{
			maxLines = a_maxSize;
			
			logPath = a_Path;
		
			lines = new System.Collections.Generic.LinkedList<string>();
		}
		
		protected static FileLogger instance = null;
		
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
    }
