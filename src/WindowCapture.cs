/*
 * Captures a source's default bounds or a window's rectangle into a memory bitmap, using device
 * contexts obtained through Module1. The constructor gets the screen and source DCs, builds a
 * buffer DC with a compatible bitmap, sizes it with UpdateBounds, and then SelectBitmap releases
 * the screen and window DCs. UpdateWindowList holds one window DC per captured window in
 * HandleBitmaps, keyed by window handle, and releases the DCs of windows that have gone. Dispose
 * frees the buffer DC, the bitmap, the source buffer DC and every per-window DC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Runtime.ExceptionServices;
using System.Collections;

public unsafe class WindowCapture : IDisposable
{
    public NativeRect* SourceBounds;
    public NativeRect* RectBuffer;
    public NativeDrawContext* WindowHandle;
    public NativeDrawContext* ParentHandle;
    public List<IntPtr> ExcludedHandles;
    public List<IntPtr> CapturedHandles;
    public List<Rect> WindowRects;
    public Hashtable HandleBitmaps;
    public NativeDc* SourceDc;
    public NativeDc* ScreenDc;
    public NativeDc* BufferDc;
    public NativeDc* SourceBufferDc;
    public NativeBitmap* BitmapHandle;
    public int UseDefaultBounds;
    public byte* PixelBuffer;
    public int IsReady;
    public int Width;
    public int Height;
    public int Flags;
    public CaptureMode Mode;
    public int Generation;
    public List<Rect> ClipRects;
    public CaptureSource Source;

    public WindowCapture(CaptureSource source)
    {
        UseDefaultBounds = 1;
        Source = source;
        Mode = CaptureMode.On;
        ExcludedHandles = new List<IntPtr>();
        CapturedHandles = new List<IntPtr>();
        HandleBitmaps = new Hashtable();
        RectBuffer = (NativeRect*)Module1.a(16u);
        PixelBuffer = null;
        InitializeDc();
        BufferDc = Module1.CreateCompatibleDC(ScreenDc);
        SourceBufferDc = Module1.CreateCompatibleDC(SourceDc);
        // Width and Height are still zero here, so UpdateBounds replaces this bitmap through
        // Resize whenever the bounds are not empty.
        NativeBitmap* bitmap = Module1.CreateCompatibleBitmap(ScreenDc, Width, Height);
        BitmapHandle = bitmap;
        Module1.SelectObject(BufferDc, bitmap);
        UpdateBounds();
        SelectBitmap();
        IsReady = 1;
    }

    /// <summary>
    /// Only called from Dispose with disposing true; there is no finalizer, so native handles
    /// leak unless Dispose is called.
    /// </summary>
    void DisposeNative()
    {
        if (BufferDc != null)
            Module1.DeleteDC(BufferDc);
        if (BitmapHandle != null)
            Module1.DeleteObject(BitmapHandle);
        if (SourceBufferDc != null)
            Module1.DeleteDC(SourceBufferDc);
        // Keys are window handles and values are DCs from GetWindowDC, which is the pair ReleaseDC
        // needs. The lists themselves are left unchanged.
        foreach (DictionaryEntry entry in HandleBitmaps)
            Module1.ReleaseDC((NativeDrawContext*)((IntPtr)entry.Key).ToPointer(), (NativeDc*)((IntPtr)entry.Value).ToPointer());
    }

    public void UpdateWindowList(List<IntPtr> windows)
    {
        if (WindowHandle == null)
            return;

        // This removes the capture's own window from the caller's list, so the caller sees the
        // change, and that window never gets a DC here.
        windows.Remove(new IntPtr((void*)WindowHandle));
        foreach (IntPtr handle in windows)
        {
            if (!ExcludedHandles.Contains(handle) && !CapturedHandles.Contains(handle))
            {
                CapturedHandles.Add(handle);
                NativeDc* dc = Module1.GetWindowDC((NativeDrawContext*)handle.ToPointer());
                HandleBitmaps.Add(handle, new IntPtr((void*)dc));
            }
        }

        // Removals are gathered first and applied after the loop, because removing from
        // CapturedHandles while enumerating it would throw InvalidOperationException.
        List<IntPtr> removed = new List<IntPtr>();
        foreach (IntPtr handle in CapturedHandles)
        {
            if (!windows.Contains(handle))
            {
                NativeDc* dc = (NativeDc*)((IntPtr)HandleBitmaps[handle]).ToPointer();
                Module1.ReleaseDC((NativeDrawContext*)handle.ToPointer(), dc);
                HandleBitmaps.Remove(handle);
                removed.Add(handle);
            }
        }

        foreach (IntPtr handle in removed)
            CapturedHandles.Remove(handle);
    }

    /// <summary>
    /// The old buffer DC, then the bitmap it holds selected, are freed before new ones are made
    /// from a screen DC of its own, since SelectBitmap has released ScreenDc once construction
    /// ends; the logged size is the stored Width/Height, which UpdateBounds sets before calling
    /// here.
    /// </summary>
    public void Resize(double width, double height)
    {
        if (BufferDc != null)
            Module1.DeleteDC(BufferDc);
        Module1.DeleteObject(BitmapHandle);
        NativeDc* screenDc = Module1.GetDC(null);
        BufferDc = Module1.CreateCompatibleDC(screenDc);
        Console.WriteLine("Creating new bitmap with width: " + Width + ", height : " + Height);
        // The double sizes are truncated to int, so 800.7 becomes 800. A null bitmap is only
        // logged and is still selected below.
        NativeBitmap* bitmap = Module1.CreateCompatibleBitmap(screenDc, (int)width, (int)height);
        Module1.ReleaseDC(null, screenDc);
        BitmapHandle = bitmap;
        if (bitmap == null)
            Console.WriteLine("hBitmap is now null");
        Module1.SelectObject(BufferDc, BitmapHandle);
    }

    public void UpdateBounds()
    {
        if (UseDefaultBounds != 0)
            SourceBounds = Source.NativeBounds;
        else
            Module1.GetWindowRect(WindowHandle, SourceBounds);

        // The rectangle is read as four ints: left, top, right, bottom. For example, left 100, top
        // 50, right 900 and bottom 650 give 800 by 600. The buffer is rebuilt only when that size
        // differs from the stored one.
        int* bounds = (int*)SourceBounds;
        int width = bounds[2] - bounds[0];
        int height = bounds[3] - bounds[1];
        if (width != Width || height != Height)
        {
            Width = width;
            Height = height;
            Resize(width, height);
        }
    }

    public void SetMode(CaptureMode mode)
    {
        // With default bounds the mode is always forced On, whatever is passed in.
        if (UseDefaultBounds == 0)
            Mode = mode;
        else
            Mode = CaptureMode.On;
    }

    public void InitializeDc()
    {
        ScreenDc = Module1.GetDC(null);
        if (ScreenDc == null)
            Console.WriteLine("Couldnt get a DC!");
        if (WindowHandle == null)
            SourceDc = ScreenDc;
        else
            SourceDc = Module1.GetWindowDC(WindowHandle);
    }

    public void SelectBitmap()
    {
        Module1.ReleaseDC(null, ScreenDc);
        // With no window, SourceDc is the same screen DC that was just released, so the
        // WindowHandle check keeps it from being released twice. Both fields keep their released
        // values afterwards.
        if (SourceDc != null && WindowHandle != null)
            Module1.ReleaseDC(WindowHandle, SourceDc);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            DisposeNative();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// This is the value stored in Mode. Off can only be kept when UseDefaultBounds is zero.
/// </summary>
public enum CaptureMode
{
    Off = 0,
    On = 1,
}
