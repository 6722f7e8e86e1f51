using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

internal partial class Module1
{

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeEncodedPointers()
	{
		int result = 0;
		if (Module1.y())
		{
			// Each allocated block is 128 bytes, and 32 is that size divided by the 4-byte width
			// the list nodes use for their pointers (128 / 4 = 32).
			IntPtr block = Marshal.AllocHGlobal(128);
			// Only the encoded form of the block address is stored. exitListEnd starts out equal to
			// exitListBegin, so both point at the empty start of the block.
			Module1.exitListBegin = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.exitListEnd = Module1.exitListBegin;
			Module1.exitListCapacity = 32u;
			result = 1;
		}
		return result;
	}

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeSecondaryPointers()
	{
		// This returns 1 whether or not y() allowed the allocation, unlike
		// InitializeEncodedPointers, which returns 0 when nothing was allocated.
		if (Module1.y())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			Module1.secondaryExitListBegin = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.secondaryExitListEnd = Module1.secondaryExitListBegin;
			Module1.secondaryExitListCapacity = 32u;
		}
		return 1;
	}

    /// <summary>
    /// Node layout is two 4-byte fields: the next pointer at offset 0 and the tag pointer at offset
    /// 4. Pointers are truncated to int, so this layout holds only for 32-bit addresses.
    /// </summary>
    internal static unsafe NativeNode* InitNode(NativeNode* node, NativeNode* next, NativeTag* tag)
    {
        *(int*)node = (int)next;
        *(int*)((long)node + 4) = (int)tag;
        return node;
    }

    /// <summary>
    /// Pops nodes off the list headed by freeList until it is empty. The head argument is not read.
    /// Each node is unlinked before it is freed, so freeList never refers to freed memory.
    /// </summary>
    internal static unsafe void ReleaseFreeList(NativeNodeHead* head)
    {
        while (Module1.freeList != null)
        {
            NativeNode* node = Module1.freeList;
            // Read the next link before a() and c() run on the node, because its memory cannot
            // be read after c() frees it.
            Module1.freeList = (NativeNode*)(*(int*)Module1.freeList);
            Module1.a(node);
            Module1.c((void*)node);
        }
    }

    /// <summary>
    /// Bit 0 of flags decides whether the node memory is freed as well. In both cases the same
    /// pointer is returned.
    /// </summary>
    internal static unsafe void* ReleaseNode(NativeNode* node, uint flags)
    {
        Module1.a(node);
        if ((flags & 1u) != 0u)
        {
            Module1.c((void*)node);
        }
        return (void*)node;
    }

    internal static unsafe void RegisterCleanup()
    {
        Module1.b((delegate*<void>)(&Module1.r));
    }

    /// <summary>
    /// Pushes a new 8-byte node at the head of freeList, linking it to the old head and storing the
    /// tag. If allocation returns null, freeList becomes null and the rest of the list is no longer
    /// reachable from freeList.
    /// </summary>
    internal static unsafe void PushFreeNode(NativeTag* tag)
    {
        NativeNode* ptr = (NativeNode*)Module1.b(8u);
        NativeNode* node;
        bool completed = false;
        try
        {
            if (ptr != null)
            {
                *(int*)ptr = (int)Module1.freeList;
                *(int*)((long)ptr + 4) = (int)tag;
                node = ptr;
                completed = true;
            }
            else
            {
                node = null;
                completed = true;
            }
        }
        finally
        {
            // This frees the allocation only if the try block exited with an exception before it
            // set completed.
            if (!completed)
            {
                Module1.c((void*)ptr);
            }
        }
        Module1.freeList = node;
    }

    [DebuggerStepThrough()]
    internal static ModuleHandle GetOwnModuleHandle()
    {
        return typeof(ModuleAnchor).Module.ModuleHandle;
    }

     [System.Security.SecurityCritical(), DebuggerStepThrough()]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = Module1.GetOwnModuleHandle();
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return unchecked((delegate*<void*>)functionPointer.ToPointer());
    }
}
