/*
 * Exercises the file logger: DiagnosticLog writes reaching the shared FileLogger, a small line cap
 * dropping the oldest line, saving into a missing folder, and LogSnapshot holding a monitor lock
 * until it is disposed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public class DiagnosticLogTests
{
    /// <summary>
    /// Gives the tests a FileLogger with its own path and a small line cap.
    /// </summary>
    private class SmallLogger : FileLogger
    {
        public SmallLogger(string path, ushort maxLines) : base(path, maxLines)
        {
        }
    }

    [Fact]
    public void WriteAndWriteExceptionReachTheFileLog()
    {
        // Creates the application-data folder that the shared logger is expected to save into, so
        // SaveToFile can succeed.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gallelia", "Gallelia");
        Directory.CreateDirectory(folder);
        DiagnosticLog.Write("diagnostic line");
        DiagnosticLog.WriteException(new InvalidOperationException("broken pipe"));

        Assert.True(FileLogger.GetInstance().SaveToFile());
        string saved = Encoding.UTF8.GetString(FileLogger.GetInstance().ReadFromFile());
        Assert.Contains("diagnostic line\n", saved);
        // The exception text follows a banner line, and lines end with "\n".
        Assert.Contains("**********Exception Follows**********\nSystem.InvalidOperationException: broken pipe", saved);
    }

    [Fact]
    public void CapDropsOldestLineAndSaveFailsWithoutFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        SmallLogger logger = new SmallLogger(path, 2);
        logger.Append("first ");
        logger.Append("second ");
        // With a cap of 2 the first append is dropped, and appends without a newline join, giving
        // "second third".
        logger.Append("third");
        Assert.True(logger.SaveToFile());
        Assert.Equal("second third", Encoding.UTF8.GetString(logger.ReadFromFile()));
        File.Delete(path);

        // The directory under the temp folder is never created, so saving fails and nothing can be
        // read back.
        SmallLogger nowhere = new SmallLogger(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt"), 2);
        nowhere.Append("line");
        Assert.False(nowhere.SaveToFile());
        Assert.Null(nowhere.ReadFromFile());
    }

    [Fact]
    public void SnapshotHoldsTheLockUntilDisposed()
    {
        object target = new object();
        // Tries the lock from a new thread because Monitor is re-entrant, so the test thread could
        // always enter it again.
        bool TryFromOtherThread()
        {
            bool entered = false;
            Thread thread = new Thread(() =>
            {
                entered = Monitor.TryEnter(target);
                if (entered)
                {
                    Monitor.Exit(target);
                }
            });
            thread.Start();
            thread.Join();
            return entered;
        }

        // Constructing the snapshot is expected to take the lock on target.
        LogSnapshot snapshot = new LogSnapshot(target);
        Assert.False(TryFromOtherThread());
        snapshot.Dispose();
        Assert.True(TryFromOtherThread());
    }
}
