/*
 * Loads the largest icon image found in a module's icon group resources into a native icon handle.
 * The constructor enumerates the module's groups, and each callback walks one group's entries. It
 * replaces cachedEntry and cachedHandle whenever an entry's product of two header fields exceeds
 * the cached entry's product. cachedEntry persists across groups, so the result is the best entry
 * over all groups, and ReleaseResources destroys the final handle.
 */
using System;
using System.Runtime.InteropServices;
using static Module1;

public class DescriptorCache : IDisposable
{
    public unsafe delegate int LoadCallback(NativeContextHandle* module, char* type, char* name, int param);

    protected unsafe NativeCursorInfo* cachedHandle;

    protected unsafe NativeEntry* cachedEntry;

    protected string name;

    public unsafe DescriptorCache(string name)
    {
        cachedHandle = null;
        cachedEntry = null;
        this.name = name;
        // The module's icon groups go through SelectLargestEntry; the delegate lives until the
        // enumeration returns.
        LoadCallback callback = SelectLargestEntry;
        // fixed pins the name string for the duration of the native call.
        fixed (char* moduleName = name)
            Module1.EnumResourceNames(Module1.GetModuleHandle(moduleName), (char*)14, (void*)Marshal.GetFunctionPointerForDelegate(callback), 0);
        GC.KeepAlive(callback);
    }

    private unsafe int SelectLargestEntry(NativeContextHandle* module, char* type, char* resourceName, int param)
    {
        NativeLookup* lookup = Module1.FindResource(module, resourceName, type);
        NativeRow* group = (NativeRow*)Module1.LockResource(Module1.LoadResource(module, lookup));
        int index = 0;
        // A group whose entry count is 0 is skipped entirely.
        if (0u < *(ushort*)((nint)group + 4))
        {
            NativeRow* entry = (NativeRow*)((nint)group + 18);
            do
            {
                NativeEntry* current = cachedEntry;
                // The comparison is strict. For example, fields 48 and 32 (product 1536) replace a
                // cached 32 and 32 (1024), but an equal product keeps the earlier entry.
                if (current == null || *(byte*)((nint)entry - 12) * *(ushort*)((nint)entry - 6) > *(ushort*)((nint)current + 6) * *(byte*)current)
                {
                    cachedEntry = (NativeEntry*)((nint)entry - 12);
                    lookup = Module1.FindResource(module, *(ushort*)entry, 3);
                    NativeResult* data = (NativeResult*)Module1.LockResource(Module1.LoadResource(module, lookup));
                    NativeCursorInfo* previous = cachedHandle;
                    if (previous != null)
                    {
                        // The handle made for the previous winner is destroyed before it is
                        // replaced, so at most one icon handle is owned at a time.
                        Module1.DestroyIcon(previous);
                    }
                    cachedHandle = Module1.CreateIconFromResourceEx((byte*)data, (uint)(*(int*)((nint)entry - 4)), 1, 196608u, *(byte*)((nint)entry - 12), *(byte*)((nint)entry - 11), 0u);
                }
                index++;
                entry = (NativeRow*)((nint)entry + 14);
            }
            while (index < *(ushort*)((nint)group + 4));
        }
        // Returning 1 keeps EnumResourceNames going, so every group in the module is examined.
        return 1;
    }

    protected virtual unsafe void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            NativeCursorInfo* handle = cachedHandle;
            if (handle != null)
            {
                // Only the handle that is current at dispose time still exists; earlier ones were
                // destroyed during selection.
                Module1.DestroyIcon(handle);
            }
        }
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }
}
