using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

internal partial class Module1
{

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeEncodedPointers()
	{
		int result = 0;
		if (Module1.y() == true)
		{
			// Each allocated block is 128 bytes, and 32 is that size divided by the 4-byte width
			// the list nodes use for their pointers (128 / 4 = 32).
			IntPtr block = Marshal.AllocHGlobal(128);
			// Only the encoded form of the block address is stored. r7 starts out equal to r6, so
			// both point at the empty start of the block.
			Module1.r6 = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.r7 = Module1.r6;
			Module1.r4 = 32u;
			result = 1;
		}
		return result;
	}

     [System.Diagnostics.DebuggerStepThrough(), System.Security.SecurityCritical()]
	internal static unsafe int InitializeSecondaryPointers()
	{
		// This returns 1 whether or not y() allowed the allocation, unlike
		// InitializeEncodedPointers, which returns 0 when nothing was allocated.
		if (Module1.y() == true)
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			Module1.r3 = unchecked((delegate*<void>*)Module1.EncodePointer(block.ToPointer()));
			Module1.r5 = Module1.r3;
			Module1.r2 = 32u;
		}
		return 1;
	}

    /// <summary>
    /// Node layout is two 4-byte fields: the next pointer at offset 0 and the tag pointer at offset
    /// 4. Pointers are truncated to int, so this layout holds only for 32-bit addresses.
    /// </summary>
    internal static unsafe NativeNode* InitNode(NativeNode* node, NativeNode* next, NativeTag* tag)
    {
        *(int*)node = ((int)next);
        *(int*)((long)node + 4) = ((int)tag);
        return node;
    }

    /// <summary>
    /// Pops nodes off the list headed by sc until it is empty. The head argument is not read. Each
    /// node is unlinked before it is freed, so sc never refers to freed memory.
    /// </summary>
    internal static unsafe void ReleaseFreeList(NativeNodeHead* head)
    {
        if (Module1.sc != null)
        {
            do
            {
                NativeNode* node = Module1.sc;
                // Read the next link before a() and c() run on the node, because its memory cannot
                // be read after c() frees it.
                Module1.sc = (NativeNode*)(*(int*)Module1.sc);
                Module1.a(node);
                Module1.c((void*)node);
            }
            while (Module1.sc != null);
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
    /// Pushes a new 8-byte node at the head of sc, linking it to the old head and storing the tag.
    /// If allocation returns null, sc becomes null and the rest of the list is no longer reachable
    /// from sc.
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
                *(int*)ptr = (int)Module1.sc;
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
        Module1.sc = node;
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
