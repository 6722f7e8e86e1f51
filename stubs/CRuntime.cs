// Stand-in for the C and C++ runtime that the mixed-mode assembly links natively: heap allocation,
// start-up and exit registration, and the C++ string, buffer and container helpers that Module1
// calls under their lost names. Only the members that the library calls are here.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static uint secondaryExitListCapacity;

    internal static unsafe delegate*<void>* secondaryExitListBegin;

    internal static uint exitListCapacity;

    internal static unsafe delegate*<void>* secondaryExitListEnd;

    internal static unsafe delegate*<void>* exitListBegin;

    internal static unsafe delegate*<void>* exitListEnd;

    internal static unsafe NativeNode* freeList;

    internal static unsafe void* a(uint size)
    {
        return AllocateMemory(size);
    }

    internal static unsafe void* b(uint size)
    {
        return AllocateMemory(size);
    }

    internal static unsafe void* c(uint size)
    {
        return AllocateMemory(size);
    }

    internal static unsafe void* AllocateMemory(uint size)
    {
        return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
    }

    internal static unsafe void c(void* block)
    {
        ReleaseBlock(block);
    }

    internal static unsafe void e(void* block)
    {
        ReleaseBlock(block);
    }

    internal static unsafe void ReleaseBlock(void* block)
    {
        if (block != null)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }
    }

    /// <summary>
    /// Reports a failed or oversized allocation and returns; the caller then returns null.
    /// </summary>
    internal static void o()
    {
        Console.Error.WriteLine("memory allocation failed");
    }

    /// <summary>
    /// Whether the module may set up its exit lists.
    /// </summary>
    internal static bool y()
    {
        return true;
    }

    internal static unsafe void* EncodePointer(void* pointer)
    {
        return pointer;
    }

    /// <summary>
    /// The module's exit function: frees the two exit lists that the Initialize methods allocate.
    /// </summary>
    internal static unsafe void r()
    {
        ReleaseBlock(exitListBegin);
        ReleaseBlock(secondaryExitListBegin);
        exitListBegin = exitListEnd = null;
        secondaryExitListBegin = secondaryExitListEnd = null;
    }

    /// <summary>
    /// Registers a function that runs when the process exits.
    /// </summary>
    internal static unsafe int b(delegate*<void> function)
    {
        IntPtr pointer = (IntPtr)function;
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => ((delegate*<void>)pointer)();
        return 0;
    }

    /// <summary>
    /// Shutdown: releases the module's free list.
    /// </summary>
    internal static unsafe void p()
    {
        ReleaseFreeList(null);
    }

    // std::string as 24 bytes: 16 bytes that hold the characters, or a pointer to them once the
    // capacity passes 15, then the size at 16 and the capacity at 20.
    private static unsafe byte* StringData(NativeBuffer2* text)
    {
        return *(uint*)((byte*)text + 20) > 15 ? *(byte**)text : (byte*)text;
    }

    private static unsafe void SetStringContent(NativeBuffer2* text, byte* source, uint count)
    {
        byte* copy = (byte*)AllocateMemory(count + 1);
        Buffer.MemoryCopy(source, copy, count, count);
        a(text, true, 0u);
        if (count > 15)
        {
            *(byte**)text = copy;
            *(uint*)((byte*)text + 20) = count;
        }
        else
        {
            Buffer.MemoryCopy(copy, text, 16, count);
            ReleaseBlock(copy);
        }
        *(uint*)((byte*)text + 16) = count;
        StringData(text)[count] = 0;
    }

    /// <summary>
    /// Inserts count characters at position (clamped to the size).
    /// </summary>
    internal static unsafe NativeBuffer2* a(NativeBuffer2* text, uint position, sbyte* characters, uint count)
    {
        uint size = *(uint*)((byte*)text + 16);
        position = Math.Min(position, size);
        byte* joined = (byte*)AllocateMemory(size + count);
        byte* data = StringData(text);
        Buffer.MemoryCopy(data, joined, position, position);
        Buffer.MemoryCopy(characters, joined + position, count, count);
        Buffer.MemoryCopy(data + position, joined + position + count, size - position, size - position);
        SetStringContent(text, joined, size + count);
        ReleaseBlock(joined);
        return text;
    }

    /// <summary>
    /// Empties the string; when built, a heap buffer is freed first.
    /// </summary>
    internal static unsafe void a(NativeBuffer2* text, bool built, uint newSize)
    {
        if (built && *(uint*)((byte*)text + 20) > 15)
        {
            ReleaseBlock(*(byte**)text);
        }
        *(uint*)((byte*)text + 20) = 15;
        *(uint*)((byte*)text + 16) = newSize;
        *((byte*)text + newSize) = 0;
    }

    /// <summary>
    /// Assigns count characters of source from position on (count may run past the end).
    /// </summary>
    internal static unsafe NativeBuffer2* b(NativeBuffer2* target, NativeBuffer2* source, uint position, uint count)
    {
        uint size = *(uint*)((byte*)source + 16);
        position = Math.Min(position, size);
        count = Math.Min(count, size - position);
        SetStringContent(target, StringData(source) + position, count);
        return target;
    }

    internal static unsafe void cry(void* target, void* source)
    {
        *(int*)target |= *(int*)source;
    }

    internal static unsafe void a(ByteRange* target, ByteRange* source)
    {
        *(long*)target = *(long*)source;
    }

    internal static unsafe void a(NativeCopyTarget* target, NativeCopyTarget* source)
    {
        *(long*)target = *(long*)source;
    }

    // Destructors of native objects that own nothing the managed side allocated.
    internal static unsafe void b(InnerWrapper* wrapper)
    {
    }

    internal static unsafe void c(InnerWrapper* wrapper)
    {
    }

    internal static unsafe void b(HandleHolder* holder)
    {
    }

    internal static unsafe void a(RefHolder* holder)
    {
    }

    internal static unsafe void a(NativeHandleBlock* block)
    {
    }

    internal static unsafe void a(NativeNode* node)
    {
    }

    internal static unsafe void a(VectorBase* vector)
    {
    }

    internal static unsafe void crj(RecordItem* item)
    {
    }

    internal static unsafe void crs(F0Item* item)
    {
    }

    internal static unsafe void a(FdItem* item, int flags)
    {
    }

    internal static unsafe void a(FeVector* vector, FdVector* first, FdVector* last)
    {
    }

    internal static unsafe void a(FtVector* vector, FtItem* first, FtItem* last)
    {
    }

    internal static unsafe BasicKindSource* a(BasicKindSource* memory, BasicKindSource* source)
    {
        return memory;
    }

    // Vector destructors: free the storage and zero begin, end and capacity.
    internal static unsafe void a(FnVector* vector)
    {
        ClearPointerVector((PointerVector*)vector);
    }

    internal static unsafe void a(FsVector* vector)
    {
        ClearPointerVector((PointerVector*)vector);
    }

    internal static unsafe void a(F1Vector* vector)
    {
        ClearPointerVector((PointerVector*)vector);
    }

    internal static unsafe void a(QueueRef* vector)
    {
        ClearPointerVector((PointerVector*)vector);
    }

    internal static unsafe void a(SpanVector* vector)
    {
        ClearPointerVector((PointerVector*)vector);
    }

    /// <summary>
    /// Copies the 24-byte elements of [first, last) to destination; returns the end of the copy.
    /// </summary>
    internal static unsafe NativeBlock* a(NativeBlock* first, NativeBlock* last, NativeBlock* destination, NativeSlot* slot, int count, ResultEntry entry)
    {
        long bytes = (byte*)last - (byte*)first;
        Buffer.MemoryCopy(first, destination, bytes, bytes);
        return (NativeBlock*)((byte*)destination + bytes);
    }

    internal static ChannelInfo a(ChannelKind kind)
    {
        return default(ChannelInfo);
    }

    internal static unsafe void CopyNativeBlock2(NativeBlock2* target, NativeBlock2* source)
    {
        Buffer.MemoryCopy(source, target, 240, 240);
    }

    internal static unsafe void InitializeNativeBlock2(NativeBlock2* block)
    {
        for (int index = 0; index < 240; index++)
        {
            ((byte*)block)[index] = 0;
        }
    }

    internal static ushort ToUpperCharacter(ushort character)
    {
        return char.ToUpperInvariant((char)character);
    }
}
