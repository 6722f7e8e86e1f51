/*
 * Drives the desktop layer through environment variables. SetDesktop sets the monitor list and DPI
 * that Module1 reads and resets DisplayMetrics.ScaleFactor to -1 after each change, and Dispose
 * clears both after every test. The tests cover finding the monitor under a point, scaling bounds
 * by DPI, when WindowCapture keeps or rebuilds its bitmap, and the window list it tracks. They
 * also cover the cursor images CursorListener hands to a sink and the icon entry DescriptorCache
 * keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Xunit;

public unsafe class DesktopTests : IDisposable
{
    public void Dispose() => SetDesktop(null, null);

    private static void SetDesktop(string monitors, string dpi)
    {
        Environment.SetEnvironmentVariable(Module1.MonitorsVariable, monitors);
        Environment.SetEnvironmentVariable(Module1.DpiVariable, dpi);
        DisplayMetrics.ScaleFactor = -1;
    }

    [Fact]
    public void FindRegionAtPicksTheFirstMonitorContainingThePoint()
    {
        // The monitors lie left to right, so the second spans x 1920 to 3200 but only y 0 to 1024.
        SetDesktop("1920x1080,1280x1024", "96");
        Assert.Equal(0, CaptureSource.FindRegionAt(new System.Drawing.Point(100, 100)).Index);
        Assert.Equal(1, CaptureSource.FindRegionAt(new System.Drawing.Point(2000, 1000)).Index);
        // The point (2000, 1050) is right of the first monitor and below the 1024-pixel-high
        // second one, so no region contains it.
        Assert.Null(CaptureSource.FindRegionAt(new System.Drawing.Point(2000, 1050)));
        // x = 1920 is on the edge of both monitors.
        Assert.Equal(0, CaptureSource.FindRegionAt(new System.Drawing.Point(1920, 10)).Index);
    }

    [Fact]
    public void MetricsScaleByTheDpi()
    {
        // 144 DPI over the 96 baseline gives a scale of 1.5, so each 1280 x 800 monitor reports
        // 1920 x 1200 when scaled.
        SetDesktop("1280x800,1280x800", "144");
        // The width and screen rect cover the first monitor only, and passing false returns the
        // unscaled size.
        Assert.Equal(1920, DisplayMetrics.GetWidth(true));
        Assert.Equal(1280, DisplayMetrics.GetWidth(false));
        Assert.Equal(new Rect(0, 0, 1920, 1200), DisplayMetrics.GetScreenRect(true));
        Assert.Equal(new Rect(0, 0, 1280, 800), DisplayMetrics.GetScreenRect(false));
        CaptureSource second = CaptureSource.GetCaptureSources()[1];
        Assert.Equal(new Rect(1920, 0, 1920, 1200), second.Bounds);
        // NativeBounds stays in unscaled pixels as left, top, right, bottom, while Bounds is the
        // scaled x, y, width and height.
        Assert.Equal(new[] { 1280, 0, 2560, 800 }, ReadRect(second.NativeBounds));

        NativeRect* rect = (NativeRect*)Module1.a(16u);
        // ScaleRect divides each coordinate by 1.5, so 300, 150, 900, 600 becomes 200, 100, 600,
        // 400, and the call is expected to return 1.
        Assert.Equal(1, DisplayMetrics.ScaleRect(Module1.OpenWindow(300, 150, 900, 600), rect));
        Assert.Equal(new[] { 200, 100, 600, 400 }, ReadRect(rect));
    }

    /// <summary>
    /// Reads the four ints of a NativeRect in memory order.
    /// </summary>
    private static int[] ReadRect(NativeRect* rect) => new[] { ((int*)rect)[0], ((int*)rect)[1], ((int*)rect)[2], ((int*)rect)[3] };

    [Fact]
    public void WindowCaptureRebuildsTheBitmapOnlyOnResize()
    {
        SetDesktop("320x200", "96");
        CaptureSource source = CaptureSource.GetCaptureSources()[0];
        using (WindowCapture capture = new WindowCapture(source))
        {
            // The bitmap block starts with its int width and height, and the first pixel follows
            // at int index 2.
            Assert.Equal(new[] { 320, 200 }, new[] { *(int*)capture.BitmapHandle, ((int*)capture.BitmapHandle)[1] });
            ((int*)capture.BitmapHandle)[2] = 0x123456;
            int* bounds = (int*)source.NativeBounds;
            // Moving left and right by the same 50 shifts the area without changing its size, so
            // the marked pixel must survive.
            bounds[0] += 50;
            bounds[2] += 50;
            capture.UpdateBounds();
            Assert.Equal(0x123456, ((int*)capture.BitmapHandle)[2]);
            // Setting the bottom to 100 halves the height. The bitmap is rebuilt at 320 x 100 and
            // the marked pixel reads zero again.
            bounds[3] = 100;
            capture.UpdateBounds();
            Assert.True(capture.BufferDc != null && capture.BitmapHandle != null);
            Assert.Equal(new[] { 320, 100, 0 }, new[] { capture.Width, ((int*)capture.BitmapHandle)[1], ((int*)capture.BitmapHandle)[2] });
        }
    }

    [Fact]
    public void UpdateWindowListTracksOneDcPerWindowAndSetModeNeedsWindowBounds()
    {
        SetDesktop("320x200", "96");
        using (WindowCapture capture = new WindowCapture(CaptureSource.GetCaptureSources()[0]))
        {
            IntPtr own = (IntPtr)Module1.OpenWindow(0, 0, 10, 10);
            IntPtr first = (IntPtr)Module1.OpenWindow(0, 0, 20, 20);
            IntPtr second = (IntPtr)Module1.OpenWindow(5, 5, 30, 30);
            IntPtr third = (IntPtr)Module1.OpenWindow(8, 8, 40, 40);
            // Makes the first window the capture's own window.
            capture.WindowHandle = (NativeDrawContext*)own;
            // The list repeats first and contains own. UpdateWindowList is expected to remove own
            // from the caller's list itself and to track each other window once.
            List<IntPtr> windows = new List<IntPtr> { own, first, second, first };
            capture.UpdateWindowList(windows);
            Assert.DoesNotContain(own, windows);
            Assert.Equal(new[] { first, second }, capture.CapturedHandles);
            // Kept to show that the next update reuses, not replaces, the entry of a window that
            // is still listed.
            object firstDc = capture.HandleBitmaps[first];

            // second is dropped and third is added, so only the two listed windows keep entries.
            capture.UpdateWindowList(new List<IntPtr> { first, third });
            Assert.Equal(new[] { first, third }, capture.CapturedHandles);
            Assert.Equal(2, capture.HandleBitmaps.Count);
            Assert.Equal(firstDc, capture.HandleBitmaps[first]);
            Assert.False(capture.HandleBitmaps.ContainsKey(second));

            // While UseDefaultBounds is non-zero, SetMode leaves the mode On. After it is set to
            // 0, the same call turns capture Off.
            capture.SetMode(CaptureMode.Off);
            Assert.Equal(CaptureMode.On, capture.Mode);
            capture.UseDefaultBounds = 0;
            capture.SetMode(CaptureMode.Off);
            Assert.Equal(CaptureMode.Off, capture.Mode);
        }
    }

    private sealed class Sink : ICursorSink
    {
        public readonly List<object[]> Images = new List<object[]>();
        /// <summary>
        /// Called from the listener's thread, so the list is locked against the reads in WaitFor.
        /// </summary>
        public void CursorChanged(byte[] mask, byte[] color, Size size, Point hotspot)
        {
            lock (Images)
                Images.Add(new object[] { mask, color, size, hotspot });
        }

        /// <summary>
        /// Polls every 5 ms for up to five seconds until count images have arrived, then returns
        /// the one numbered count, counting from 1.
        /// </summary>
        public object[] WaitFor(int count)
        {
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < deadline; Thread.Sleep(5))
                lock (Images)
                    if (Images.Count >= count)
                        return Images[count - 1];
            throw new TimeoutException("no cursor image " + count);
        }
    }

    [Fact]
    public void CursorListenerHandsConvertedImagesToTheSink()
    {
        // Sets a cursor before the listener starts, and the first image is expected to be 32 x 32.
        Module1.ChangeCursor(32512);
        Sink sink = new Sink();
        CursorListener listener = new CursorListener(sink);
        Assert.Equal(new Size(32, 32), (Size)sink.WaitFor(1)[2]);

        // Monochrome 8 x 1: AND plane 11110000 over XOR plane 11001100, rows padded to 2 bytes.
        Module1.ChangeCursor(8, 1, 3, 0, new byte[] { 0xF0, 0, 0xCC, 0 }, null);
        object[] mono = sink.WaitFor(2);
        // The test expects two mask bytes for the eight pixels, and no colour array for a
        // monochrome cursor.
        Assert.Equal(new byte[] { 0xCF, 0xF3 }, (byte[])mono[0]);
        Assert.Null(mono[1]);
        Assert.Equal(new Size(8, 1), (Size)mono[2]);
        Assert.Equal(new Point(3, 0), (Point)mono[3]);

        // Colour 8 x 1: the first four pixels are opaque; the colours are kept.
        byte[] pixels = new byte[32];
        for (int index = 0; index < 32; index++)
            pixels[index] = (byte)index;
        Module1.ChangeCursor(8, 1, 0, 0, new byte[] { 0x0F, 0 }, pixels);
        object[] color = sink.WaitFor(3);
        // The expected mask is the AND byte inverted, 0x0F becoming 0xF0. In the colour array the
        // first three bytes of each pixel pass through, and the fourth becomes 0xFF for the opaque
        // pixels (bytes 0 to 15) and 0 for the rest.
        Assert.Equal(new byte[] { 0xF0 }, (byte[])color[0]);
        for (int index = 0; index < 32; index++)
            Assert.Equal(index % 4 < 3 ? index : index < 16 ? 0xff : 0, ((byte[])color[1])[index]);

        listener.Dispose();
        // Reads the private thread field to check that Dispose has ended the listener thread, not
        // merely signalled it.
        Thread thread = (Thread)typeof(CursorListener).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listener);
        Assert.False(thread.IsAlive);
    }

    /// <summary>
    /// Exposes the base class's cached entry and handle for the assertions.
    /// </summary>
    private sealed class IconCache : DescriptorCache
    {
        public IconCache(string name) : base(name) { }
        public NativeEntry* Entry => cachedEntry;
        public NativeCursorInfo* Handle => cachedHandle;
    }

    [Fact]
    public void DescriptorCacheKeepsTheWidestDeepestIcon()
    {
        // The cache is given a .dll name, and the icon is written beside it under the same name
        // with .ico, which the test expects the cache to load.
        string name = Path.Combine(Path.GetTempPath(), "desktop-test-" + Guid.NewGuid().ToString("N") + ".dll");
        // (width, bit count): 16 x 4 is replaced by 16 x 32; 32 x 16 ties with it and 48 x 8 is smaller.
        int[,] entries = { { 16, 4 }, { 16, 32 }, { 32, 16 }, { 48, 8 } };
        using (MemoryStream file = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(file))
        {
            // Icon directory header: reserved 0, type 1 for icons, and a count of 4 entries.
            foreach (ushort value in new ushort[] { 0, 1, 4 })
                writer.Write(value);
            for (int index = 0; index < 4; index++)
            {
                // Each 16-byte entry holds width and height bytes, a colour count and a reserved
                // byte, then planes, bit count, a 4-byte size and the image offset.
                writer.Write(new byte[] { (byte)entries[index, 0], (byte)entries[index, 0], 0, 0 });
                writer.Write((ushort)1);
                writer.Write((ushort)entries[index, 1]);
                writer.Write(4);
                // The images follow the 6-byte header and four 16-byte entries and take 4 bytes
                // each, so entry index points at 70 + 4 * index.
                writer.Write(6 + 16 * 4 + 4 * index);
            }
            for (int index = 0; index < 4; index++)
                writer.Write(index);
            File.WriteAllBytes(Path.ChangeExtension(name, ".ico"), file.ToArray());
        }
        try
        {
            using (IconCache cache = new IconCache(name))
            {
                // Width times bit count scores 64, 512, 512 and 384, so the first 512, 16 x 32, is
                // kept. Width is the entry's first byte and bit count is the ushort at offset 6.
                Assert.Equal(16, *(byte*)cache.Entry);
                Assert.Equal(32, *(ushort*)((byte*)cache.Entry + 6));
                Assert.True(cache.Handle != null);
            }
        }
        finally
        {
            File.Delete(Path.ChangeExtension(name, ".ico"));
        }
    }
}
