/*
 * Buffers log messages in memory, up to a fixed count that drops the oldest first, and writes them
 * to one file only when SaveToFile is called. Append and SaveToFile each work inside a LogSnapshot
 * scope over the same list; ReadFromFile returns the saved file's bytes.
 */
using System;
using System.IO;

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
				// The path nests the same folder name twice under local application data;
				// FileStream does not create those folders, so SaveToFile returns false until they
				// exist.
				instance = new FileLogger(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),folderName,folderName,"Gallelia_Log.txt"), 2000);
			}
			return instance;
		}


		public void LogException(Exception e)
		{
			string message = "\n**********Exception Follows**********\n" + e.ToString();
			
			Append(message);
		}
		
		public void Append(string message)
		{
            using (LogSnapshot locker = new LogSnapshot(lines))
            {
                // At the limit one line is removed before the new one is added, so a full log of
                // 2000 stays at 2000.
                if (lines.Count >= maxLines)
                {
                    lines.RemoveFirst();
                }
                lines.AddLast(message);
            }
		}
		
		
		public bool SaveToFile()
		{
			using (LogSnapshot locker = new LogSnapshot(lines))
			{
			try
			{
				// FileMode.Create replaces any earlier file, so it ends up holding only the lines
				// still in memory.
				using (FileStream fs = new FileStream(logPath, FileMode.Create, FileAccess.Write))
				{
				foreach(string message in lines)
				{
					// Messages are written back to back with no separator, so line breaks come
					// only from the messages themselves.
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
