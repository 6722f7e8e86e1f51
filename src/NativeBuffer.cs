using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBuffer
{
    [SpecialName]
    public unsafe static void CopyFrom(NativeBuffer* a, NativeBuffer* b)
    {
        *((int*)a) = 0;
        *((int*)a + 1) = 0;
        Module1.a((NativeCopyTarget*)a, (NativeCopyTarget*)b);
    }

    [SpecialName]
    public unsafe static void Release(NativeBuffer* a)
    {
        // The second int holds the handle to release; zero means nothing is held.
        uint num = (uint)*((int*)a + 1);
        if (num != 0u)
        {
            Module1.b(num);
        }
    }
}
