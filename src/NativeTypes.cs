/*
 * Declares the layouts that pointers elsewhere in the program use for native data. Types with no
 * Size are empty C# structs with sizeof 1, so code reaches their contents by byte offsets on raw
 * addresses, while a declared Size fixes how far pointer arithmetic steps per element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Native C++ types that the managed code only passes around by pointer, declared as the C++/CLI
// compiler emits them: empty value types, sized where the code shows their size.

[NativeCppClass]
internal struct AnjBuilder
{
}

[NativeCppClass]
internal struct AnkItem
{
}

[NativeCppClass]
internal struct AqfSource
{
}

[NativeCppClass]
internal struct AqgBuilder
{
}

[NativeCppClass]
internal struct AqhItem
{
}

[NativeCppClass]
internal struct AqiSource
{
}

[NativeCppClass]
internal struct AqjBuilder
{
}

[NativeCppClass]
internal struct AqkItem
{
}

[NativeCppClass]
internal struct Ar3Item
{
}

[NativeCppClass]
internal struct Ar4Builder
{
}

[NativeCppClass]
internal struct Ar5Source
{
}

[NativeCppClass]
internal struct Ar6Item
{
}

[NativeCppClass]
internal struct Ar7Source
{
}

[NativeCppClass]
internal struct Ar8Builder
{
}

[NativeCppClass]
internal struct Ar9Item
{
}

[NativeCppClass]
internal struct ArhBuilder
{
}

[NativeCppClass]
internal struct ArhSource
{
}

[NativeCppClass]
internal struct ArjItem
{
}

[NativeCppClass]
internal struct AssSource
{
}

[NativeCppClass]
internal struct AstBuilder
{
}

[NativeCppClass]
internal struct AsuItem
{
}

[NativeCppClass]
internal struct BasicKindSource
{
}

[NativeCppClass]
internal struct BufferBuilder
{
}

[NativeCppClass]
internal struct BufferItem
{
}

[NativeCppClass]
internal struct ByteRange
{
}

[NativeCppClass]
public struct ChannelHeader
{
}

/// <summary>
/// Size 200 makes ChannelState* + 1 advance 200 bytes; changing it moves every indexed element
/// after the first.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 200)]
[NativeCppClass]
internal struct ChannelState
{
}

[NativeCppClass]
internal struct CleanupTarget
{
}

[NativeCppClass]
internal struct ClientHandle
{
}

[NativeCppClass]
internal struct ClientNotifier
{
}

[NativeCppClass]
internal struct CountedRefA
{
}

[NativeCppClass]
internal struct CountedRefB
{
}

[NativeCppClass]
internal struct DataPointer
{
}

[NativeCppClass]
internal struct DestroyTarget
{
}

[NativeCppClass]
internal struct DhHandle
{
}

[NativeCppClass]
internal struct ErHandle
{
}

[NativeCppClass]
internal struct EventRouter
{
}

[NativeCppClass]
internal struct ExtendedKindSource
{
}

[NativeCppClass]
internal struct F0Handle
{
}

/// <summary>
/// F0Item and FdItem are both 52 bytes, so a pointer to either steps 52 bytes per element.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 52)]
[NativeCppClass]
internal struct F0Item
{
}

[NativeCppClass]
internal struct F0Vector
{
}

[NativeCppClass]
internal struct F1Handle
{
}

[NativeCppClass]
internal struct F1Vector
{
}

[NativeCppClass]
internal struct FdHandle
{
}

[NativeCppClass]
internal struct FdVector
{
}

[NativeCppClass]
internal struct FeHandle
{
}

[NativeCppClass]
internal struct FeVector
{
}

[NativeCppClass]
internal struct FlagSet
{
}

[NativeCppClass]
internal struct FnRef
{
}

[NativeCppClass]
internal struct FnVector
{
}

[NativeCppClass]
public struct FrameData
{
}

[NativeCppClass]
public struct FrameMetadata
{
}

[NativeCppClass]
internal struct FsHandle
{
}

[NativeCppClass]
internal struct FsVector
{
}

[NativeCppClass]
internal struct FtSlot
{
}

[NativeCppClass]
internal struct FtVector
{
}

[NativeCppClass]
internal struct FullKindSource
{
}

[NativeCppClass]
internal struct HandleHolder
{
}

[NativeCppClass]
internal struct HeaderBuffer
{
}

[NativeCppClass]
internal struct IdHandle
{
}

[NativeCppClass]
internal struct IdSource
{
}

[NativeCppClass]
internal struct IdTag
{
}

[NativeCppClass]
internal struct InitHandle
{
}

[NativeCppClass]
internal struct MetricSink
{
}

[NativeCppClass]
internal struct NativeAllocator
{
}

[NativeCppClass]
public struct NativeBitmap
{
}

[NativeCppClass]
internal struct NativeBlock
{
}

[NativeCppClass]
internal struct NativeChannel
{
}

[NativeCppClass]
internal struct NativeContext
{
}

[NativeCppClass]
public struct NativeContextHandle
{
}

/// <summary>
/// GetCurrentCursor returns the value it reads at offset 8 of the cursor info as a
/// NativeCursorInfo*, using this type only as a handle.
/// </summary>
[NativeCppClass]
public struct NativeCursorInfo
{
}

[NativeCppClass]
public struct NativeDc
{
}

/// <summary>
/// NativeDecoder* steps 56 bytes per element, and anything sized by sizeof(NativeDecoder) gets
/// exactly 56.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
internal struct NativeDecoder
{
}

/// <summary>
/// NativeDrawContext and NativeRect must stay public because the public DisplayMetrics.ScaleRect
/// takes pointers to them.
/// </summary>
[NativeCppClass]
public struct NativeDrawContext
{
}

[NativeCppClass]
internal struct NativeEncoder
{
}

[NativeCppClass]
public struct NativeEntry
{
}

/// <summary>
/// Public because NativeHandleHolder, a public class, exposes a protected field of type
/// NativeHandleBlock*.
/// </summary>
[NativeCppClass]
public struct NativeHandleBlock
{
}

/// <summary>
/// Module1 keeps these as 8-byte nodes, a next pointer at offset 0 and a NativeTag pointer at
/// offset 4, each stored as a 4-byte int; sizeof here is 1, so those offsets are computed on raw
/// addresses.
/// </summary>
[NativeCppClass]
internal struct NativeNode
{
}

[NativeCppClass]
public struct NativeNode2
{
}

[NativeCppClass]
internal struct NativeNodeHead
{
}

[NativeCppClass]
public struct NativeRect
{
}

[NativeCppClass]
internal struct NativeSlot
{
}

/// <summary>
/// Only stored, as a 4-byte value, in the second word of a NativeNode.
/// </summary>
[NativeCppClass]
internal struct NativeTag
{
}

[NativeCppClass]
internal struct NestedDestroyable
{
}

[NativeCppClass]
internal struct OwnerRef
{
}

[NativeCppClass]
internal struct OwnerTarget
{
}

[NativeCppClass]
internal struct PacketPayload
{
}

[NativeCppClass]
internal struct PacketSender
{
}

[NativeCppClass]
internal struct PointerVector
{
}

[NativeCppClass]
internal struct PoolView
{
}

[NativeCppClass]
internal struct QeItem
{
}

[NativeCppClass]
internal struct QueueRef
{
}

[NativeCppClass]
internal struct QueueView
{
}

[NativeCppClass]
internal struct RangeBuilder
{
}

[NativeCppClass]
internal struct RangeItem
{
}

[NativeCppClass]
internal struct RangeSource
{
}

/// <summary>
/// RecordItem is the largest fixed layout here at 272 bytes, so p + 2 lies 544 bytes past p.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 272)]
[NativeCppClass]
internal struct RecordItem
{
}

[NativeCppClass]
internal struct RecordVector
{
}

[NativeCppClass]
internal struct RefFirst
{
}

[NativeCppClass]
internal struct RefHolder
{
}

[NativeCppClass]
internal struct RefSecond
{
}

[NativeCppClass]
internal struct RequestContext
{
}

[NativeCppClass]
internal struct RequestProcessor
{
}

[NativeCppClass]
internal struct ResetRecord
{
}

[NativeCppClass]
internal struct RingView
{
}

[NativeCppClass]
public struct SessionContext
{
}

[NativeCppClass]
internal struct SessionHandle
{
}

[NativeCppClass]
internal struct SourceBuffer
{
}

[NativeCppClass]
internal struct SpanVector
{
}

[NativeCppClass]
internal struct StringConcat
{
}

[NativeCppClass]
internal struct VectorBase
{
}

[NativeCppClass]
internal struct WrapperBase
{
}

[NativeCppClass]
internal struct WrapperInstance
{
}

[NativeCppClass]
internal struct WriteTarget
{
}

[NativeCppClass]
internal struct FtItem
{
}

[NativeCppClass]
internal struct InnerWrapper
{
}

[NativeCppClass]
internal struct NativeRow
{
}

[StructLayout(LayoutKind.Sequential, Size = 52)]
[NativeCppClass]
internal struct FdItem
{
}

[NativeCppClass]
internal struct NativeResult
{
}

/// <summary>
/// NativeBuffer.CopyFrom recasts both of its NativeBuffer pointers to this type for the call to
/// Module1.a.
/// </summary>
[NativeCppClass]
internal struct NativeCopyTarget
{
}

[NativeCppClass]
internal struct NativeLookup
{
}

/// <summary>
/// No named members: a ChannelKind is 0 by default and otherwise whatever int is cast to it.
/// </summary>
internal enum ChannelKind
{
}

/// <summary>
/// Basic is 0, Extended 1 and Full 2; a default ClassKind is Basic.
/// </summary>
internal enum ClassKind
{
    Basic,
    Extended,
    Full
}

/// <summary>
/// ChannelInfo, ResultEntry and TableOption lack the NativeCppClass attribute but are likewise
/// empty, one byte in size.
/// </summary>
internal struct ChannelInfo
{
}

internal struct ResultEntry
{
}

internal struct TableOption
{
}

/// <summary>
/// Module1.GetOwnModuleHandle takes its module from this type, and ResolveFunctionPointer resolves
/// method tokens in that module, so the class must stay in the same module as the methods those
/// tokens name.
/// </summary>
internal class ModuleAnchor
{
}
