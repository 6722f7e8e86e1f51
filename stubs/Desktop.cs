// Stand-in for the Win32 desktop that DisplayMetrics, CaptureSource, WindowCapture, CursorListener
// and DescriptorCache read: screen metrics, monitors and DPI, DCs and bitmaps, windows, cursors and
// the icon resources of a module. There is no screen: DCs and bitmaps are plain memory blocks.
// Settings: APPSHARING_MONITORS names the monitors' sizes, laid left to right from 0,0 (for example
// "1920x1080,1280x1024"; one 1920x1080 primary monitor when unset); APPSHARING_DPI is the screen's
// dots per inch (96 when unset). Both are read each time they are used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal const string MonitorsVariable = "APPSHARING_MONITORS";

    internal const string DpiVariable = "APPSHARING_DPI";

    // Blocks:
    //   DC       16 bytes: int width at 0 and int height at 4 of what it draws on, the selected
    //            object at 8.
    //   bitmap   int width at 0, int height at 4, the bits from 8: 4-byte pixels, or for the
    //            monochrome masks of cursors (listed in monochromeBitmaps) rows of bits padded to
    //            2 bytes.
    //   window   16 bytes: its rectangle, int left, top, right, bottom.
    //   cursor   24 bytes: int hotspot x at 0, y at 4, the mask bitmap at 8 (AND plane over XOR
    //            plane when there is no colour bitmap), the colour bitmap at 16 or null.
    //   module   int length of the .ico file at 0, the file from 8, then its icon group (the
    //            RT_GROUP_ICON resource: 6-byte header, 14-byte entries whose ids are 1, 2, ...).
    //   icon     int width at 0, int height at 4, the image from 8.
    private static readonly HashSet<IntPtr> monochromeBitmaps = new HashSet<IntPtr>();

    private static readonly HashSet<IntPtr> liveDcs = new HashSet<IntPtr>();

    private static readonly Dictionary<int, IntPtr> stockCursors = new Dictionary<int, IntPtr>();

    private static readonly Dictionary<string, IntPtr> modules = new Dictionary<string, IntPtr>();

    private static unsafe NativeCursorInfo* currentCursor;

    private static int dpiAwareness;

    /// <summary>
    /// The monitors' rectangles (left, top, right, bottom), read from APPSHARING_MONITORS.
    /// </summary>
    private static List<int[]> ReadMonitors()
    {
        List<int[]> monitors = new List<int[]>();
        string setting = Environment.GetEnvironmentVariable(MonitorsVariable);
        int left = 0;
        foreach (string size in string.IsNullOrEmpty(setting) ? new[] { "1920x1080" } : setting.Split(','))
        {
            string[] parts = size.Trim().Split('x');
            int width = int.Parse(parts[0]);
            monitors.Add(new[] { left, 0, left + width, int.Parse(parts[1]) });
            left += width;
        }
        return monitors;
    }

    /// <summary>
    /// GetSystemMetrics: SM_CXSCREEN (0) and SM_CYSCREEN (1), the primary monitor's size.
    /// </summary>
    internal static int GetSystemMetrics(int index)
    {
        int[] primary = ReadMonitors()[0];
        if (index == 0)
            return primary[2] - primary[0];
        if (index == 1)
            return primary[3] - primary[1];
        return 0;
    }

    /// <summary>
    /// SetProcessDpiAwareness: kept; the stand-in screen has the same DPI either way.
    /// </summary>
    internal static void SetProcessDpiAwareness(int awareness)
    {
        dpiAwareness = awareness;
    }

    /// <summary>
    /// GetDeviceCaps: LOGPIXELSX (88) and LOGPIXELSY (90) are APPSHARING_DPI.
    /// </summary>
    internal static unsafe int GetDeviceCaps(NativeDc* dc, int index)
    {
        if (index != 88 && index != 90)
            return 0;
        string setting = Environment.GetEnvironmentVariable(DpiVariable);
        return string.IsNullOrEmpty(setting) ? 96 : int.Parse(setting);
    }

    /// <summary>
    /// EnumDisplayMonitors over the whole desktop: calls the MONITORENUMPROC at callback with each
    /// monitor (its handle is its index + 1) and its rectangle until it returns 0.
    /// </summary>
    internal static unsafe int EnumDisplayMonitors(NativeDc* dc, NativeRect* clip, void* callback, IntPtr data)
    {
        CaptureSource.MonitorEnumProc procedure = Marshal.GetDelegateForFunctionPointer<CaptureSource.MonitorEnumProc>((IntPtr)callback);
        List<int[]> monitors = ReadMonitors();
        int* rect = stackalloc int[4];
        for (int index = 0; index < monitors.Count; index++)
        {
            Marshal.Copy(monitors[index], 0, (IntPtr)rect, 4);
            if (procedure((IntPtr)(index + 1), dc, (NativeRect*)rect, data) == 0)
                break;
        }
        return 1;
    }

    /// <summary>
    /// GetMonitorInfo: fills MONITORINFO (rcMonitor at 4, rcWork at 20, dwFlags at 36, 1 for the
    /// primary monitor). Returns 0 for a monitor that is not there.
    /// </summary>
    internal static unsafe int GetMonitorInfo(IntPtr monitor, void* info)
    {
        List<int[]> monitors = ReadMonitors();
        int index = (int)monitor - 1;
        if (index < 0 || index >= monitors.Count)
            return 0;
        Marshal.Copy(monitors[index], 0, (IntPtr)((byte*)info + 4), 4);
        Marshal.Copy(monitors[index], 0, (IntPtr)((byte*)info + 20), 4);
        *(int*)((byte*)info + 36) = index == 0 ? 1 : 0;
        return 1;
    }

    private static unsafe NativeDc* NewDc(int width, int height)
    {
        int* dc = (int*)AllocateMemory(16);
        dc[0] = width;
        dc[1] = height;
        *(void**)(dc + 2) = null;
        lock (liveDcs)
            liveDcs.Add((IntPtr)dc);
        return (NativeDc*)dc;
    }

    private static unsafe bool IsLive(NativeDc* dc)
    {
        lock (liveDcs)
            return liveDcs.Contains((IntPtr)dc);
    }

    private static unsafe int FreeDc(NativeDc* dc)
    {
        lock (liveDcs)
            liveDcs.Remove((IntPtr)dc);
        ReleaseBlock(dc);
        return 1;
    }

    /// <summary>
    /// GetDC: a DC of the window, or of the primary screen for a null window.
    /// </summary>
    internal static unsafe NativeDc* GetDC(NativeDrawContext* window)
    {
        if (window == null)
            return NewDc(GetSystemMetrics(0), GetSystemMetrics(1));
        return GetWindowDC(window);
    }

    /// <summary>
    /// GetWindowDC: a DC the size of the window.
    /// </summary>
    internal static unsafe NativeDc* GetWindowDC(NativeDrawContext* window)
    {
        int* rect = (int*)window;
        return NewDc(rect[2] - rect[0], rect[3] - rect[1]);
    }

    /// <summary>
    /// ReleaseDC: frees a DC that GetDC or GetWindowDC gave.
    /// </summary>
    internal static unsafe int ReleaseDC(NativeDrawContext* window, NativeDc* dc)
    {
        return FreeDc(dc);
    }

    /// <summary>
    /// CreateCompatibleDC: a memory DC, 1 x 1 until a bitmap is selected into it.
    /// </summary>
    internal static unsafe NativeDc* CreateCompatibleDC(NativeDc* dc)
    {
        return IsLive(dc) ? NewDc(1, 1) : null;
    }

    /// <summary>
    /// DeleteDC.
    /// </summary>
    internal static unsafe int DeleteDC(NativeDc* dc)
    {
        return FreeDc(dc);
    }

    private static unsafe int* NewBitmap(int width, int height, int bitsSize)
    {
        int* bitmap = (int*)AllocateMemory((uint)(8 + bitsSize));
        bitmap[0] = width;
        bitmap[1] = height;
        for (int index = 0; index < bitsSize; index++)
            ((byte*)(bitmap + 2))[index] = 0;
        return bitmap;
    }

    private static unsafe bool IsMonochrome(void* bitmap)
    {
        lock (monochromeBitmaps)
            return monochromeBitmaps.Contains((IntPtr)bitmap);
    }

    private static unsafe int WidthBytes(void* bitmap)
    {
        int width = *(int*)bitmap;
        return IsMonochrome(bitmap) ? (width + 15) / 16 * 2 : width * 4;
    }

    /// <summary>
    /// CreateCompatibleBitmap: width x height 4-byte pixels, all 0.
    /// </summary>
    internal static unsafe NativeBitmap* CreateCompatibleBitmap(NativeDc* dc, int width, int height)
    {
        return IsLive(dc) ? (NativeBitmap*)NewBitmap(width, height, width * height * 4) : null;
    }

    /// <summary>
    /// SelectObject: selects a bitmap into a DC, which takes its size; returns the one it replaces.
    /// </summary>
    internal static unsafe void* SelectObject(NativeDc* dc, void* selected)
    {
        if (selected == null)
            return null;
        int* block = (int*)dc;
        void* previous = *(void**)(block + 2);
        *(void**)(block + 2) = selected;
        block[0] = *(int*)selected;
        block[1] = *((int*)selected + 1);
        return previous;
    }

    /// <summary>
    /// DeleteObject, of a bitmap.
    /// </summary>
    internal static unsafe int DeleteObject(void* bitmap)
    {
        lock (monochromeBitmaps)
            monochromeBitmaps.Remove((IntPtr)bitmap);
        ReleaseBlock(bitmap);
        return 1;
    }

    /// <summary>
    /// GetObject of a bitmap: fills BITMAP (bmWidth at 4, bmHeight at 8, bmWidthBytes at 12,
    /// bmPlanes at 16, bmBitsPixel at 18).
    /// </summary>
    internal static unsafe int GetObject(void* bitmap, int size, void* info)
    {
        int* fields = (int*)info;
        fields[0] = 0;
        fields[1] = *(int*)bitmap;
        fields[2] = *((int*)bitmap + 1);
        fields[3] = WidthBytes(bitmap);
        *(ushort*)(fields + 4) = 1;
        *((ushort*)(fields + 4) + 1) = (ushort)(IsMonochrome(bitmap) ? 1 : 32);
        *(void**)(fields + 6) = null;
        return 32;
    }

    /// <summary>
    /// GetBitmapBits: copies up to count bytes of the bitmap's bits; returns how many.
    /// </summary>
    internal static unsafe int GetBitmapBits(void* bitmap, int count, void* bits)
    {
        int size = Math.Min(count, WidthBytes(bitmap) * *((int*)bitmap + 1));
        Buffer.MemoryCopy((byte*)bitmap + 8, bits, size, size);
        return size;
    }

    /// <summary>
    /// Opens a stand-in window with the given rectangle: the handle is the window's block.
    /// </summary>
    internal static unsafe NativeDrawContext* OpenWindow(int left, int top, int right, int bottom)
    {
        int* window = (int*)AllocateMemory(16);
        window[0] = left;
        window[1] = top;
        window[2] = right;
        window[3] = bottom;
        return (NativeDrawContext*)window;
    }

    /// <summary>
    /// GetWindowRect of a window opened by OpenWindow; 0 for no window.
    /// </summary>
    internal static unsafe int GetWindowRect(NativeDrawContext* window, NativeRect* rect)
    {
        if (window == null)
            return 0;
        Buffer.MemoryCopy(window, rect, 16, 16);
        return 1;
    }

    private static unsafe NativeCursorInfo* NewCursor(int width, int height, int hotspotX, int hotspotY, byte[] mask, byte[] color)
    {
        int widthBytes = (width + 15) / 16 * 2;
        int maskHeight = color == null ? height * 2 : height;
        int* maskBitmap = NewBitmap(width, maskHeight, widthBytes * maskHeight);
        Marshal.Copy(mask, 0, (IntPtr)(maskBitmap + 2), Math.Min(mask.Length, widthBytes * maskHeight));
        lock (monochromeBitmaps)
            monochromeBitmaps.Add((IntPtr)maskBitmap);
        int* colorBitmap = null;
        if (color != null)
        {
            colorBitmap = NewBitmap(width, height, width * height * 4);
            Marshal.Copy(color, 0, (IntPtr)(colorBitmap + 2), Math.Min(color.Length, width * height * 4));
        }
        int* cursor = (int*)AllocateMemory(24);
        cursor[0] = hotspotX;
        cursor[1] = hotspotY;
        *(int**)(cursor + 2) = maskBitmap;
        *(int**)(cursor + 4) = colorBitmap;
        return (NativeCursorInfo*)cursor;
    }

    /// <summary>
    /// LoadCursor of a stock cursor (module 0): each id has one cursor, made on the first ask with a
    /// blank 32 x 32 image (AND plane all set, XOR plane clear).
    /// </summary>
    internal static unsafe NativeCursorInfo* LoadCursor(int module, int id)
    {
        lock (stockCursors)
        {
            IntPtr cursor;
            if (!stockCursors.TryGetValue(id, out cursor))
            {
                byte[] mask = new byte[4 * 64];
                for (int index = 0; index < 4 * 32; index++)
                    mask[index] = 0xff;
                cursor = (IntPtr)NewCursor(32, 32, 0, 0, mask, null);
                stockCursors.Add(id, cursor);
            }
            return (NativeCursorInfo*)cursor;
        }
    }

    /// <summary>
    /// Tells the desktop that the pointer now shows the stock cursor with this id (32512 is the
    /// arrow, 32513 the I-beam).
    /// </summary>
    internal static unsafe void ChangeCursor(int stockId)
    {
        currentCursor = LoadCursor(0, stockId);
    }

    /// <summary>
    /// Tells the desktop that the pointer now shows a new cursor of width x height. mask holds the
    /// rows of the mask bitmap, (width + 15) / 16 * 2 bytes each: for a monochrome cursor (color
    /// null) the AND plane's height rows, then the XOR plane's; for a colour cursor the AND plane.
    /// color holds the width x height 4-byte pixels of a colour cursor.
    /// </summary>
    internal static unsafe void ChangeCursor(int width, int height, int hotspotX, int hotspotY, byte[] mask, byte[] color)
    {
        currentCursor = NewCursor(width, height, hotspotX, hotspotY, mask, color);
    }

    /// <summary>
    /// GetCursorInfo: fills CURSORINFO (flags at 4, 1 for showing; the cursor at 8; the position at
    /// 16). The arrow is current until ChangeCursor is called.
    /// </summary>
    internal static unsafe int GetCursorInfo(void* info)
    {
        if (currentCursor == null)
            currentCursor = LoadCursor(0, 32512);
        *(int*)((byte*)info + 4) = 1;
        *(NativeCursorInfo**)((byte*)info + 8) = currentCursor;
        *(long*)((byte*)info + 16) = 0;
        return 1;
    }

    private static unsafe void* CopyBitmap(int* bitmap)
    {
        if (bitmap == null)
            return null;
        int size = WidthBytes(bitmap) * bitmap[1];
        int* copy = NewBitmap(bitmap[0], bitmap[1], size);
        Buffer.MemoryCopy(bitmap + 2, copy + 2, size, size);
        if (IsMonochrome(bitmap))
            lock (monochromeBitmaps)
                monochromeBitmaps.Add((IntPtr)copy);
        return copy;
    }

    /// <summary>
    /// GetIconInfo of a cursor: fills ICONINFO (fIcon 0 at 0, the hotspot at 4 and 8, copies of the
    /// mask bitmap at 16 and of the colour bitmap at 24, which the caller deletes).
    /// </summary>
    internal static unsafe int GetIconInfo(NativeCursorInfo* cursor, void* info)
    {
        int* block = (int*)cursor;
        int* fields = (int*)info;
        fields[0] = 0;
        fields[1] = block[0];
        fields[2] = block[1];
        *(void**)(fields + 4) = CopyBitmap(*(int**)(block + 2));
        *(void**)(fields + 6) = CopyBitmap(*(int**)(block + 4));
        return 1;
    }

    /// <summary>
    /// GetModuleHandle: the module of this name is its icon file (the name with the extension
    /// .ico), loaded on the first ask and kept; null when there is no such file.
    /// </summary>
    internal static unsafe NativeContextHandle* GetModuleHandle(char* name)
    {
        string path = Path.ChangeExtension(new string(name), ".ico");
        lock (modules)
        {
            IntPtr module;
            if (!modules.TryGetValue(path, out module))
            {
                if (!File.Exists(path))
                    return null;
                byte[] file = File.ReadAllBytes(path);
                int count = BitConverter.ToUInt16(file, 4);
                byte* block = (byte*)AllocateMemory((uint)(8 + file.Length + 6 + 14 * count));
                *(int*)block = file.Length;
                Marshal.Copy(file, 0, (IntPtr)(block + 8), file.Length);
                byte* group = block + 8 + file.Length;
                Buffer.MemoryCopy(block + 8, group, 6, 6);
                for (int index = 0; index < count; index++)
                {
                    // An ICONDIRENTRY's first 12 bytes, then the image's resource id.
                    Buffer.MemoryCopy(block + 8 + 6 + 16 * index, group + 6 + 14 * index, 12, 12);
                    *(ushort*)(group + 6 + 14 * index + 12) = (ushort)(index + 1);
                }
                module = (IntPtr)block;
                modules.Add(path, module);
            }
            return (NativeContextHandle*)module;
        }
    }

    /// <summary>
    /// EnumResourceNames: calls the ENUMRESNAMEPROC at callback with each resource of the type; a
    /// module has one RT_GROUP_ICON (14), named 1. Returns 0 when there is none.
    /// </summary>
    internal static unsafe int EnumResourceNames(NativeContextHandle* module, char* type, void* callback, int param)
    {
        if (module == null || type != (char*)14)
            return 0;
        DescriptorCache.LoadCallback procedure = Marshal.GetDelegateForFunctionPointer<DescriptorCache.LoadCallback>((IntPtr)callback);
        procedure(module, type, (char*)1, param);
        return 1;
    }

    /// <summary>
    /// FindResource of the icon group (name 1, type RT_GROUP_ICON): the resource is its data.
    /// </summary>
    internal static unsafe NativeLookup* FindResource(NativeContextHandle* module, char* name, char* type)
    {
        if (name != (char*)1 || type != (char*)14)
            return null;
        return (NativeLookup*)((byte*)module + 8 + *(int*)module);
    }

    /// <summary>
    /// FindResource of an icon image (type RT_ICON, 3) by its id: the image in the icon file.
    /// </summary>
    internal static unsafe NativeLookup* FindResource(NativeContextHandle* module, ushort id, int type)
    {
        byte* file = (byte*)module + 8;
        if (type != 3 || id < 1 || id > *(ushort*)(file + 4))
            return null;
        return (NativeLookup*)(file + *(int*)(file + 6 + 16 * (id - 1) + 12));
    }

    /// <summary>
    /// LoadResource: the resource's data stays where the module holds it.
    /// </summary>
    internal static unsafe void* LoadResource(NativeContextHandle* module, NativeLookup* lookup)
    {
        return lookup;
    }

    /// <summary>
    /// LockResource.
    /// </summary>
    internal static unsafe void* LockResource(void* entry)
    {
        return entry;
    }

    /// <summary>
    /// CreateIconFromResourceEx: an icon holding width, height and a copy of the image's size bytes.
    /// </summary>
    internal static unsafe NativeCursorInfo* CreateIconFromResourceEx(byte* data, uint size, int isIcon, uint version, byte width, byte height, uint flags)
    {
        int* icon = (int*)AllocateMemory(8 + size);
        icon[0] = width;
        icon[1] = height;
        Buffer.MemoryCopy(data, icon + 2, size, size);
        return (NativeCursorInfo*)icon;
    }

    /// <summary>
    /// DestroyIcon.
    /// </summary>
    internal static unsafe int DestroyIcon(NativeCursorInfo* icon)
    {
        ReleaseBlock(icon);
        return 1;
    }
}
