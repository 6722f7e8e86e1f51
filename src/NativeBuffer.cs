/*
 * An 8-byte native value: CopyFrom zeroes the target's two 4-byte words, then passes target and
 * source to Module1.a; Release passes the second word to Module1.b only when it is nonzero.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBuffer
{
    [SpecialName]
    public unsafe static void CopyFrom(NativeBuffer* target, NativeBuffer* source)
    {
        *((int*)target) = 0;
        *((int*)target + 1) = 0;
        Module1.a((NativeCopyTarget*)target, (NativeCopyTarget*)source);
    }

    [SpecialName]
    public unsafe static void Release(NativeBuffer* buffer)
    {
        uint handle = (uint)*((int*)buffer + 1);
        if (handle != 0u)
        {
            Module1.b(handle);
        }
    }
}
