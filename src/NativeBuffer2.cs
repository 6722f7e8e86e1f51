/*
 * A 24-byte native value: CopyFrom zeroes the target's words at offsets 16 and 20, then calls
 * Module1.a with false and Module1.b; Release calls Module1.a with true.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]

public unsafe struct NativeBuffer2
{

     [SpecialName()]
	public static unsafe void CopyFrom(NativeBuffer2* target, NativeBuffer2* source)
	{
		*(int*)((long)target + 16) = 0;
		*(int*)((long)target + 20) = 0;
		Module1.a(target, false, 0u);
		Module1.b(target, source, 0u, uint.MaxValue);
	}

     [SpecialName()]
	public static unsafe void Release(NativeBuffer2* target)
	{
		Module1.a(target, true, 0u);
	}

}
