/*
 * Opaque 240-byte native value type; copying and initializing it are left to Module1 functions
 * rather than done in managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 240)]
[UnsafeValueType]
[NativeCppClass]
public struct NativeBlock2
{
    public static unsafe void Copy(NativeBlock2* target, NativeBlock2* source)
    {
        Module1.CopyNativeBlock2(target, source);
    }

    public static unsafe void Initialize(NativeBlock2* block)
    {
        Module1.InitializeNativeBlock2(block);
    }
}
