/*
 * Provides low-level helpers over raw native memory. They read and write fields at fixed offsets
 * in session, channel and record structures, keep growable arrays, and bridge native structures to
 * managed callback objects. Managed objects are reached through GCHandle values stored in the
 * first 4 bytes of ClientHandle and SessionHandle slots, and a slot must go through Alloc, then
 * Set, before Get, with Free last. Channel event handlers find the ClientHandle 12 bytes into a
 * ChannelState and pass bitrate, loss, round-trip time and status on to RTPClientInterface. The
 * array helpers treat a vector as three 4-byte fields: begin at offset 0, end at 4 and a third at
 * 8. Element counts come from the byte span between begin and end and a fixed element size.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AppSharingClasses;

internal partial class Module1
{
    /// <summary>
    /// Returns storage for count elements of 24 bytes each from b, or null. A count of zero returns
    /// null without calling b or o, so null alone does not tell a caller whether allocation failed.
    /// On both failure paths o() runs before null is returned.
    /// </summary>
    internal static unsafe NativeBlock* AllocateBlock(NativeAllocator* allocator, uint count)
    {
        void* block = null;
        if (count != 0)
        {
            // 178956970 is the largest count whose byte size still fits in a uint: 178956970 * 24
            // = 4294967280, but 178956971 * 24 = 4294967304 would wrap past 4294967295 and ask b
            // for a far smaller block. Checking before multiplying keeps count * 24 from
            // overflowing.
            if (count > 178956970)
            {
                o();
                return null;
            }
            block = b(count * 24);
            if (block == null)
            {
                o();
                return null;
            }
        }
        return (NativeBlock*)block;
    }

    /// <summary>
    /// Reports the same limit that AllocateBlock and AllocateBlockAt enforce, so a caller can check
    /// a count before asking for memory. MaxElementCountAlt returns the same value.
    /// </summary>
    internal static unsafe uint MaxElementCount(NativeAllocator* allocator)
    {
        return 178956970u;
    }

    internal static unsafe uint MaxElementCountAlt(NativeAllocator* allocator)
    {
        return 178956970u;
    }

    internal static unsafe NativeBlock* PassThroughBlock(NativeBlock* block)
    {
        return block;
    }

    internal static unsafe NativeBlock* ForwardBlock(NativeBlock* block)
    {
        return block;
    }

    internal static unsafe void ResetSlot(NativeBlock* first, NativeBlock* last, NativeSlot* slot)
    {
    }

    /// <summary>
    /// Same size check, 24-byte element size and null results as AllocateBlock, including null for
    /// a zero count.
    /// </summary>
    internal static unsafe NativeBlock* AllocateBlockAt(uint count, NativeBlock* hint)
    {
        void* block = null;
        if (count != 0)
        {
            if (count > 178956970)
            {
                o();
                return null;
            }
            block = b(count * 24);
            if (block == null)
            {
                o();
                return null;
            }
        }
        return (NativeBlock*)block;
    }

    internal static unsafe NativeBlock* GetBlockSelf(NativeBlock* block)
    {
        return block;
    }

    internal static unsafe NativeBlock* GetBlockSource(NativeBlock* block)
    {
        return block;
    }

    internal static unsafe ResultEntry CreateEntry(NativeBlock* first, NativeBlock* last)
    {
        return default(ResultEntry);
    }

    internal static unsafe void InitializeEntry(NativeBlock* first, NativeBlock* last, NativeSlot* slot, ResultEntry entry)
    {
    }

    /// <summary>
    /// Builds a default ResultEntry and hands the range, destination and slot to a with 0 alongside
    /// it, returning whatever block a returns.
    /// </summary>
    internal static unsafe NativeBlock* InitializeEntryWithDefaults(NativeBlock* first, NativeBlock* last, NativeBlock* destination, NativeSlot* slot)
    {
        ResultEntry entry = default(ResultEntry);
        return a(first, last, destination, slot, 0, entry);
    }

    internal static unsafe void ConfigureSlot(NativeSlot* slot, NativeBlock* block)
    {
    }

    /// <summary>
    /// Returns null whatever block is passed in.
    /// </summary>
    internal static unsafe NativeBlock* ReturnNullBlock(NativeBlock* block)
    {
        return null;
    }

    internal static unsafe void AttachAllocator(NativeAllocator* allocator, NativeBlock* block)
    {
    }

    internal static unsafe void DetachAllocator(NativeAllocator* allocator, NativeBlock* block)
    {
    }

    internal static unsafe NativeBlock* PassThroughSelf(NativeBlock* block)
    {
        return block;
    }

    /// <summary>
    /// Zeroes the 16-bit field at offset 0 and the four 32-bit fields at offsets 4, 8, 12 and 16.
    /// Bytes 2 and 3 are left as they were. It returns the same pointer so it can be chained.
    /// </summary>
    internal static unsafe FrameMetadata* ClearSessionState(FrameMetadata* metadata)
    {
        *(short*)metadata = 0;
        *(int*)((nuint)metadata + 4) = 0;
        *(int*)((nuint)metadata + 8) = 0;
        *(int*)((nuint)metadata + 12) = 0;
        *(int*)((nuint)metadata + 16) = 0;
        return metadata;
    }

    /// <summary>
    /// Passes each of the four 32-bit fields that ClearSessionState zeroes to e, in offset order 4,
    /// 8, 12, 16, reading each value as a pointer. The fields keep their values after this call.
    /// </summary>
    internal static unsafe void ReleaseSessionState(FrameMetadata* metadata)
    {
        e((void*)*(int*)((nuint)metadata + 4));
        e((void*)*(int*)((nuint)metadata + 8));
        e((void*)*(int*)((nuint)metadata + 12));
        e((void*)*(int*)((nuint)metadata + 16));
    }

    internal static unsafe void SendPacket(PacketSender* sender, int id, byte flags, uint value, ushort length, byte* data)
    {
    }

    internal static unsafe void SubmitPacketRequest(PacketSender* sender, int id, PacketPayload* payload)
    {
    }

    internal static unsafe void CancelPacketRequest(PacketSender* sender, int id)
    {
    }

    internal static unsafe void SetPacketRegion(PacketSender* sender, int id, uint x, uint y, uint width, uint height)
    {
    }

    internal static unsafe void SetPacketValue(PacketSender* sender, int id, uint value)
    {
    }

    /// <summary>
    /// Puts a record into its reset state: -1 in the first 32-bit field, 0 in the signed byte at
    /// offset 4, and 0 in each of the ten 32-bit fields from offset 8 through 44. Bytes 5 to 7 are
    /// not written.
    /// </summary>
    internal static unsafe ResetRecord* ResetRecordState(ResetRecord* record)
    {
        *(int*)record = -1;
        *(sbyte*)((nuint)record + 4) = 0;
        *(int*)((nuint)record + 8) = 0;
        *(int*)((nuint)record + 12) = 0;
        *(int*)((nuint)record + 16) = 0;
        *(int*)((nuint)record + 20) = 0;
        *(int*)((nuint)record + 24) = 0;
        *(int*)((nuint)record + 28) = 0;
        *(int*)((nuint)record + 32) = 0;
        *(int*)((nuint)record + 36) = 0;
        *(int*)((nuint)record + 40) = 0;
        *(int*)((nuint)record + 44) = 0;
        return record;
    }

    /// <summary>
    /// Reads the signed 32-bit field at offset 32 and reinterprets its bits as unsigned, so -1
    /// comes back as 4294967295.
    /// </summary>
    internal static unsafe uint GetStatusCode(SessionContext* context)
    {
        return (uint)(*(int*)((nuint)context + 32));
    }

    /// <summary>
    /// Casts the 32-bit field at offset 24 to ChannelKind, passes it to a and returns the
    /// ChannelInfo that a gives back.
    /// </summary>
    internal static unsafe ChannelInfo GetChannelInfo(SessionContext* context)
    {
        return a((ChannelKind)(*(int*)((nuint)context + 24)));
    }

    internal static unsafe void OnNotifierTimeout(ClientNotifier* notifier, uint id)
    {
    }

    /// <summary>
    /// The 32-bit field at offset 4 of the notifier holds a pointer to an owning structure. Its
    /// ClientHandle sits 12 bytes in, the same offset ChannelState uses. The status is handed to
    /// NotifyStatusChanged on that client.
    /// </summary>
    internal static unsafe void NotifyClientState(ClientNotifier* notifier, uint id, byte status)
    {
        GetClientTarget((ClientHandle*)(*(int*)((nuint)notifier + 4) + 12)).NotifyStatusChanged(status);
    }

    /// <summary>
    /// Writes a line to the console, then forwards status along the same handle path as
    /// NotifyClientState. The cast to int keeps only the low 32 bits, so a status of 0x100000005
    /// arrives as 5.
    /// </summary>
    internal static unsafe void HandleRpsiMessage(ClientNotifier* notifier, uint id, ulong status)
    {
        Console.WriteLine("Got RPSI!!!");
        GetClientTarget((ClientHandle*)(*(int*)((nuint)notifier + 4) + 12)).NotifyStatusChanged((int)status);
    }

    /// <summary>
    /// Reads the ChannelState pointer stored at offset 4 of the router and lets EnqueueChannelEntry
    /// report bitrate and statistics. The round-trip time is cast to int, so values above
    /// 2147483647 arrive negative.
    /// </summary>
    internal static unsafe void ForwardEvent(EventRouter* router, uint bitrate, byte fractionLoss, uint rtt)
    {
        EnqueueChannelEntry((ChannelState*)(*(int*)((nuint)router + 4)), bitrate, fractionLoss, (int)rtt);
    }

    /// <summary>
    /// The SessionHandle sits 4 bytes into the target. Its GCHandle must already have a
    /// SessionClient set through SetSessionTarget before SendRtp can be reached.
    /// </summary>
    internal static unsafe int WriteBufferToTarget(WriteTarget* target, int flags, void* buffer, int length)
    {
        // The whole buffer is handed over, and length is reported back as the number of bytes
        // written. The flags argument is ignored.
        GetSessionHost((SessionHandle*)((nuint)target + 4)).SendRtp(buffer, (uint)length);
        return length;
    }

    internal static unsafe int SendBufferToTarget(WriteTarget* target, int flags, void* buffer, int length)
    {
        // This behaves exactly like WriteBufferToTarget: same call, same return value, and flags is
        // ignored.
        GetSessionHost((SessionHandle*)((nuint)target + 4)).SendRtp(buffer, (uint)length);
        return length;
    }

    internal static unsafe void UpdateMetric(MetricSink* sink, uint id, uint value)
    {
    }

    internal static unsafe int ProcessRequest(RequestProcessor* processor, byte* data, ushort length, RequestContext* context)
    {
        return 0;
    }

    /// <summary>
    /// Stores the three ints in consecutive fields at offsets 168, 172 and 176, in argument order.
    /// </summary>
    internal static unsafe void SetChannelBounds(ChannelState* channel, int first, int second, int third)
    {
        *(int*)((nuint)channel + 168) = first;
        *(int*)((nuint)channel + 172) = second;
        *(int*)((nuint)channel + 176) = third;
    }

    /// <summary>
    /// Clears only the byte at offset 93. SetChannelActive writes the neighbouring bytes at 92 and
    /// 95.
    /// </summary>
    internal static unsafe void ResetPendingFlag(ChannelState* channel)
    {
        *(sbyte*)((nuint)channel + 93) = 0;
    }

    internal static unsafe void* AcquireHandle(HandleHolder* holder, uint flags)
    {
        // Bit 0 of flags decides whether the block is freed after b() runs. The pointer is returned
        // either way, so when the bit is set the caller gets back memory that has already been
        // released.
        b(holder);
        if ((flags & 1u) != 0)
            c((void*)holder);
        return holder;
    }

    internal static unsafe void* AcquireRef(RefHolder* holder, uint flags)
    {
        // This follows the same rule as AcquireHandle. a() always runs, and bit 0 of flags also
        // frees holder.
        a(holder);
        if ((flags & 1u) != 0)
            c((void*)holder);
        return holder;
    }

    internal static unsafe void SendChannelData(ChannelState* channel, byte* data, int length, RequestContext* context)
    {
    }

    /// <summary>
    /// The ClientHandle inside the channel starts at offset 12. Both notifications go to the same
    /// RTPClientInterface. The statistics call also carries the values returned by
    /// GetChannelNackRatio and GetChannelOutRate for this channel.
    /// </summary>
    internal static unsafe void EnqueueChannelEntry(ChannelState* channel, uint bitrate, int fractionLoss, int rtt)
    {
        ChannelState* handleSlot;
        handleSlot = (ChannelState*)((nuint)channel + 12);
        // The bitrate is reported before the statistics.
        GetClientTarget((ClientHandle*)handleSlot).NotifyBitrateChanged((int)bitrate);
        GetClientTarget((ClientHandle*)handleSlot).NotifyStatistics(fractionLoss, rtt, GetChannelNackRatio(channel), GetChannelOutRate(channel));
    }

    internal static unsafe void SetChannelMode(ChannelState* channel, int mode)
    {
    }

    /// <summary>
    /// Clears only the byte at offset 72.
    /// </summary>
    internal static unsafe void ResetTransientFlag(ChannelState* channel)
    {
        *(sbyte*)((nuint)channel + 72) = 0;
    }

    /// <summary>
    /// The byte at offset 95 becomes 1 only while both it and the byte at offset 8 are zero, and
    /// this method never sets it back. For example, byte 8 = 0 and byte 95 = 0 gives 95 = 1, while
    /// byte 8 = 1 leaves 95 at 0. The result of RequestKeyFrame is stored as a bool at offset 92 on
    /// every call, whatever that check found.
    /// </summary>
    internal static unsafe void SetChannelActive(ChannelState* channel, [MarshalAs(UnmanagedType.U1)] bool report)
    {
        if (*(byte*)((nuint)channel + 8) == 0 && *(byte*)((nuint)channel + 95) == 0)
            *(sbyte*)((nuint)channel + 95) = 1;
        *(bool*)((nuint)channel + 92) = GetClientTarget((ClientHandle*)((nuint)channel + 12)).RequestKeyFrame(report);
    }

    /// <summary>
    /// Copies header fields into a record that starts 12 bytes into the buffer, writes 8 into the
    /// int at buffer offset 8, and steps the channel's 15-bit counter at offset 74. Values narrow
    /// on the way: the signed byte at header offset 36 is sign-extended to int, the byte at 28 is
    /// stored signed so 200 becomes -56, and the int at 32 keeps only its low 16 bits. The counter
    /// wraps, since (32767 + 1) &amp; 32767 gives 0.
    /// </summary>
    internal static unsafe void CopyChannelHeader(ChannelState* channel, HeaderBuffer* buffer, ChannelHeader* header)
    {
        *(short*)((nuint)buffer + 12 + 2) = *(short*)((nuint)header + 24);
        *(int*)((nuint)buffer + 8) = 8;
        *(int*)((nuint)buffer + 12 + 8) = *(sbyte*)((nuint)header + 36);
        *(byte*)((nuint)buffer + 12) = *(byte*)((nuint)header + 26);
        *(sbyte*)((nuint)buffer + 12 + 6) = (sbyte)(*(byte*)((nuint)header + 28));
        *(short*)((nuint)buffer + 12 + 4) = (short)(*(int*)((nuint)header + 32));
        *(byte*)((nuint)buffer + 12 + 7) = *(byte*)((nuint)header + 29);
        *(short*)((nuint)channel + 74) = (short)(*(ushort*)((nuint)channel + 74) + 1 & 32767);
    }

    internal static unsafe void FlushChannel(ChannelState* channel)
    {
    }

    /// <summary>
    /// Makes the same statistics call as EnqueueChannelEntry, without the bitrate notification
    /// first.
    /// </summary>
    internal static unsafe void UpdateChannel(ChannelState* channel, int fractionLoss, int rtt)
    {
        GetClientTarget((ClientHandle*)((nuint)channel + 12)).NotifyStatistics(fractionLoss, rtt, GetChannelNackRatio(channel), GetChannelOutRate(channel));
    }

    /// <summary>
    /// Passes status unchanged to NotifyStatusChanged on the client at channel offset 12.
    /// SubmitChannel does the same.
    /// </summary>
    internal static unsafe void SetChannelLevel(ChannelState* channel, int status)
    {
        GetClientTarget((ClientHandle*)((nuint)channel + 12)).NotifyStatusChanged(status);
    }

    internal static unsafe void SubmitChannel(ChannelState* channel, int status)
    {
        GetClientTarget((ClientHandle*)((nuint)channel + 12)).NotifyStatusChanged(status);
    }

    /// <summary>
    /// Creates a GCHandle with no target and stores its IntPtr, cast to int, in the first 32-bit
    /// field of the slot. GetClientTarget returns null until SetClientTarget has run on the slot.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ClientHandle* AllocClientHandle(ClientHandle* handle)
    {
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        *(int*)handle = (int)ptr.ToPointer();
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeClientHandle(ClientHandle* handle)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        gcHandle.Free();
        *(int*)handle = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ClientHandle* SetClientTarget(ClientHandle* handle, RTPClientInterface target)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        gcHandle.Target = target;
        return handle;
    }

    [SecuritySafeCritical]
    internal static unsafe RTPClientInterface GetClientTarget(ClientHandle* handle)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        return (RTPClientInterface)gcHandle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe SessionHandle* AllocSessionHandle(SessionHandle* handle)
    {
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        *(int*)handle = (int)ptr.ToPointer();
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeSessionHandle(SessionHandle* handle)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        gcHandle.Free();
        *(int*)handle = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe SessionHandle* SetSessionTarget(SessionHandle* handle, SessionClient target)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        gcHandle.Target = target;
        return handle;
    }

    [SecuritySafeCritical]
    internal static unsafe SessionClient GetSessionTarget(SessionHandle* handle)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        return (SessionClient)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe SessionClient GetSessionHost(SessionHandle* handle)
    {
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = (GCHandle)value;
        return (SessionClient)gcHandle.Target;
    }

    /// <summary>
    /// Measures characters as a zero-terminated byte string and passes it to a with that length.
    /// The scan stops at the first zero byte and does not count it, so "abc" gives 3. An empty
    /// string gives 0 without entering the loop.
    /// </summary>
    internal static unsafe NativeBuffer2* AppendString(NativeBuffer2* text, uint position, sbyte* characters)
    {
        uint length;
        if (*characters == 0)
        {
            length = 0;
        }
        else
        {
            byte* end = (byte*)characters;
            do
            {
                end = ((byte*)((nuint)end + 1));
            }
            while (*(sbyte*)end != 0);
            length = ((uint)(long)((nuint)end - (nuint)characters));
        }
        return a(text, position, characters, length);
    }

    internal static unsafe NativeBuffer2* GetBuilderBuffer(NativeBuffer2* buffer)
    {
        return buffer;
    }

    /// <summary>
    /// Calls cry with target and source, then returns target so calls can chain.
    /// </summary>
    [SpecialName]
    internal static unsafe FlagSet* CombineFlags(FlagSet* target, FlagSet* source)
    {
        cry((void*)target, (void*)source);
        return target;
    }

    /// <summary>
    /// Zeroes the first two 32-bit fields of target before a copies from source, so a starts from
    /// an empty target.
    /// </summary>
    [SpecialName]
    internal static unsafe ByteRange* AssignByteRange(ByteRange* target, ByteRange* source)
    {
        *(int*)target = 0;
        *(int*)((nuint)target + 4) = 0;
        a(target, source);
        return target;
    }

    internal static unsafe void ClearByteRange(ByteRange* range)
    {
    }

    [SpecialName]
    internal static unsafe StringConcat* ConcatStrings(StringConcat* target, StringConcat* source)
    {
        return target;
    }

    /// <summary>
    /// Passes the InnerWrapper embedded 4 bytes into the wrapper to c. ReleaseInnerWrapper passes
    /// the same address to b.
    /// </summary>
    internal static unsafe void DisposeInnerWrapper(WrapperBase* wrapper)
    {
        c((InnerWrapper*)((nuint)wrapper + 4));
    }

    internal static unsafe void ReleaseInnerWrapper(WrapperBase* wrapper)
    {
        b((InnerWrapper*)((nuint)wrapper + 4));
    }

    internal static unsafe void CleanupCleanupTarget(CleanupTarget* target)
    {
    }

    /// <summary>
    /// Passes the target to a as a NativeBuffer2, together with true and 0. DestroyNestedTarget
    /// does the same for the buffer that starts 4 bytes in.
    /// </summary>
    internal static unsafe void DestroyTarget(DestroyTarget* target)
    {
        a((NativeBuffer2*)target, true, 0u);
    }

    internal static unsafe void DestroyNestedTarget(NestedDestroyable* target)
    {
        a((NativeBuffer2*)((nuint)target + 4), true, 0u);
    }

    /// <summary>
    /// Gets 100 bytes from b and lets a build the object in them from source. The completed flag is
    /// set only after a returns, so if a throws, the finally block hands the memory to c before the
    /// exception leaves. A null from b gives a null result without calling a.
    /// </summary>
    internal static unsafe WrapperInstance* CreateWrapperInstance(BasicKindSource* source)
    {
        BasicKindSource* ptr = (BasicKindSource*)b(100u);
        bool completed = false;
        BasicKindSource* result;
        try
        {
            if (ptr != null)
            {
                result = a(ptr, source);
                completed = true;
            }
            else
            {
                result = null;
                completed = true;
            }
        }
        finally
        {
            if (!completed)
            {
                c((void*)ptr);
            }
        }
        return (WrapperInstance*)result;
    }

    /// <summary>
    /// Returns a fixed ClassKind without reading source. ClassifyExtended and ClassifyFull do the
    /// same with their own kinds.
    /// </summary>
    internal static unsafe ClassKind ClassifyBasic(BasicKindSource* source)
    {
        return ClassKind.Basic;
    }

    internal static unsafe ClassKind ClassifyExtended(ExtendedKindSource* source)
    {
        return ClassKind.Extended;
    }

    internal static unsafe ClassKind ClassifyFull(FullKindSource* source)
    {
        return ClassKind.Full;
    }

    /// <summary>
    /// Stores the owner address in the first 32-bit field. GetOwner reads it back unchanged.
    /// </summary>
    internal static unsafe OwnerRef* SetOwner(OwnerRef* ownerRef, OwnerTarget* owner)
    {
        *(int*)ownerRef = (int)owner;
        return ownerRef;
    }

    internal static unsafe OwnerTarget* GetOwner(OwnerRef* ownerRef)
    {
        return (OwnerTarget*)(*(int*)ownerRef);
    }

    /// <summary>
    /// Disposal is just ClearRecordVector, so disposing a vector that has already been cleared does
    /// nothing.
    /// </summary>
    internal static unsafe void DisposeRecordVector(RecordVector* vector)
    {
        ClearRecordVector(vector);
    }

    internal static unsafe void DisposePointerVector(PointerVector* vector)
    {
        ClearPointerVector(vector);
    }

    /// <summary>
    /// Copies the begin pointer at offset 0 into a one-field iterator. The CopyLast and CopyEnd
    /// helpers copy the end pointer at offset 4 instead. For an empty vector the two are equal,
    /// which the IsEqual and IsDifferent helpers detect.
    /// </summary>
    internal static unsafe DhHandle* CopyFirstPointer(PointerVector* vector, DhHandle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe DhHandle* CopyLastPointer(PointerVector* vector, DhHandle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFdHandle(FdHandle* left, FdHandle* right)
    {
        return !(*(int*)left == *(int*)right);
    }

    internal static unsafe void DisposeFnRange(FnVector* vector)
    {
        a(vector);
    }

    internal static unsafe FnRef* CopyFirstFnRef(FnVector* vector, FnRef* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe FnRef* CopyLastFnRef(FnVector* vector, FnRef* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentDhHandle(DhHandle* left, DhHandle* right)
    {
        return !(*(int*)left == *(int*)right);
    }

    /// <summary>
    /// The only field of the iterator is the element address itself, so it is returned as the data
    /// pointer.
    /// </summary>
    internal static unsafe DataPointer* GetFnDataPointer(FnRef* iterator)
    {
        return (DataPointer*)(*(int*)iterator);
    }

    /// <summary>
    /// Moves 36 bytes, the element size CountFnEntries divides by. For example, an iterator at 1000
    /// moves to 1036.
    /// </summary>
    internal static unsafe FnRef* AdvanceFnRecord(FnRef* iterator)
    {
        *(int*)iterator = *(int*)iterator + 36;
        return iterator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFnRef(FnRef* left, FnRef* right)
    {
        return !(*(int*)left == *(int*)right);
    }

    internal static unsafe void DisposeFsVector(FsVector* vector)
    {
        a(vector);
    }

    internal static unsafe void DisposeFtVector(FtVector* vector)
    {
        ClearFtVector(vector);
    }

    internal static unsafe void DisposeF0Vector(F0Vector* vector)
    {
        ClearF0Vector(vector);
    }

    internal static unsafe void DisposeF1Vector(F1Vector* vector)
    {
        a(vector);
    }

    internal static unsafe void DisposeQueueRef(QueueRef* queue)
    {
        a(queue);
    }

    internal static unsafe void DisposeSpanVector(SpanVector* vector)
    {
        a(vector);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFtSlot(FtSlot* left, FtSlot* right)
    {
        return !(*(int*)left == *(int*)right);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsQueueEmpty(QueueView* view)
    {
        // Returns true when the 32-bit fields at offsets 60 and 64 hold different values.
        // IsRingEmpty and IsPoolEmpty apply the same comparison at the same offsets.
        return !(*(int*)((nuint)view + 60) == *(int*)((nuint)view + 60 + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsRingEmpty(RingView* view)
    {
        return !(*(int*)((nuint)view + 60) == *(int*)((nuint)view + 60 + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPoolEmpty(PoolView* view)
    {
        return !(*(int*)((nuint)view + 60) == *(int*)((nuint)view + 60 + 4));
    }

    /// <summary>
    /// Passes the pointer stored in the first field to c and leaves the reference's own memory
    /// alone. ReleaseCountedRefB, ReleaseRefFirst, ReleaseRefSecond and ReleaseAnjBuilder work the
    /// same way.
    /// </summary>
    internal static unsafe void ReleaseCountedRefA(CountedRefA* reference)
    {
        c((void*)(*(int*)reference));
    }

    internal static unsafe void ReleaseCountedRefB(CountedRefB* reference)
    {
        c((void*)(*(int*)reference));
    }

    internal static unsafe void ReleaseRefFirst(RefFirst* reference)
    {
        c((void*)(*(int*)reference));
    }

    internal static unsafe void ReleaseRefSecond(RefSecond* reference)
    {
        c((void*)(*(int*)reference));
    }

    internal static unsafe void ReleaseAnjBuilder(AnjBuilder* builder)
    {
        c((void*)(*(int*)builder));
    }

    /// <summary>
    /// Returns item itself, so no bytes are copied. The other CopyXItem and CopyXItemSelf helpers
    /// behave the same way.
    /// </summary>
    internal static unsafe AnkItem* AssignAnkItem(AnjBuilder* builder, AnkItem* item)
    {
        return item;
    }

    internal static unsafe AnkItem* CopyAnkItem(AnkItem* target, AnkItem* item)
    {
        return item;
    }

    /// <summary>
    /// Stores the address of source in the first field and returns handle. InitIdHandle does the
    /// same for an IdHandle.
    /// </summary>
    internal static unsafe InitHandle* InitHandleWithId(InitHandle* handle, IdSource* source, IdTag* tag)
    {
        *(int*)handle = (int)source;
        return handle;
    }

    internal static unsafe IdHandle* InitIdHandle(IdHandle* handle, IdSource* source, IdTag* tag)
    {
        *(int*)handle = (int)source;
        return handle;
    }

    internal static unsafe ErHandle* CopyRecordVectorBegin(RecordVector* vector, ErHandle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe ErHandle* CopyRecordVectorEnd(RecordVector* vector, ErHandle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    /// <summary>
    /// Divides the byte span between end and begin by 272, the record size. For example, begin 4096
    /// and end 4640 span 544 bytes, which gives 2.
    /// </summary>
    internal static unsafe uint CountRecords(RecordVector* vector)
    {
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 272);
    }

    /// <summary>
    /// Calls crj on each 272-byte element from first up to, but not including, last. If first
    /// equals last, nothing runs. last must be first plus a multiple of 272, or the loop never
    /// reaches it.
    /// </summary>
    internal static unsafe void DestroyRecordRange(RecordVector* vector, RecordItem* first, RecordItem* last)
    {
        RecordItem* item = first;
        while (item != last)
        {
            crj(item);
            item = (RecordItem*)((nuint)item + 272);
        }
    }

    /// <summary>
    /// Runs only when begin is nonzero. First a is called on the vector base, then each record goes
    /// to crj through DestroyRecordRange, then c receives the storage. Only after that are begin,
    /// end and the field at 8 set to 0. Zeroing last means a second call finds begin at 0 and
    /// returns at once.
    /// </summary>
    internal static unsafe void ClearRecordVector(RecordVector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            DestroyRecordRange(vector, (RecordItem*)(*(int*)vector), (RecordItem*)(*(int*)((nuint)vector + 4)));
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe RangeSource* GetRangeSource(RangeSource* source)
    {
        return source;
    }

    /// <summary>
    /// Sets begin, end and the third field to 0, which gives an empty vector in the layout the
    /// Clear helpers test. The other InitXBuilder helpers do the same.
    /// </summary>
    internal static unsafe RangeBuilder* InitRangeBuilder(RangeBuilder* builder, RangeSource* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe RangeItem* CopyRangeItem(RangeBuilder* builder, RangeItem* item)
    {
        return item;
    }

    internal static unsafe RangeItem* CopyRangeItemSelf(RangeItem* target, RangeItem* item)
    {
        return item;
    }

    /// <summary>
    /// Matches the three-argument signature that ReleaseAr3Item and ReleaseAe0Item also use.
    /// </summary>
    internal static unsafe void ReleaseRangeItem(RangeItem* allocator, RecordItem* memory, uint count)
    {
        // Only memory is freed. The count is not used.
        c((void*)memory);
    }

    /// <summary>
    /// Shifting right by 2 divides the byte span by the 4-byte element size, so a 40-byte span
    /// gives 10.
    /// </summary>
    internal static unsafe uint CountPointers(PointerVector* vector)
    {
        return (uint)(*(int*)((nuint)vector + 4) - *(int*)vector >> 2);
    }

    /// <summary>
    /// Keeps the same order as ClearRecordVector without a per-element step: a, then c on the
    /// storage, then all three fields zeroed.
    /// </summary>
    internal static unsafe void ClearPointerVector(PointerVector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe SourceBuffer* GetSourceBuffer(SourceBuffer* source)
    {
        return source;
    }

    internal static unsafe BufferBuilder* InitBufferBuilder(BufferBuilder* builder, SourceBuffer* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe BufferItem* CopyBufferItem(BufferBuilder* builder, BufferItem* item)
    {
        return item;
    }

    internal static unsafe BufferItem* CopyBufferItemSelf(BufferItem* target, BufferItem* item)
    {
        return item;
    }

    internal static unsafe void ReleaseQeItem(QeItem* item)
    {
        c((void*)(*(int*)item));
    }

    internal static unsafe FdHandle* CopyFdVectorBegin(FdVector* vector, FdHandle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe FdHandle* CopyFdVectorEnd(FdVector* vector, FdHandle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    /// <summary>
    /// Uses 52-byte elements, so a 104-byte span gives 2.
    /// </summary>
    internal static unsafe uint CountFdEntries(FdVector* vector)
    {
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 52);
    }

    /// <summary>
    /// Works like ClearRecordVector, but the per-element step is inline: a(item, 0) runs on each
    /// 52-byte element from begin to end before c receives the storage.
    /// </summary>
    internal static unsafe void ClearFdVector(FdVector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            FdItem* last = (FdItem*)(*(int*)((nuint)vector + 4));
            FdItem* item = (FdItem*)(*(int*)vector);
            while (item != last)
            {
                a(item, 0);
                item = (FdItem*)((nuint)item + 52);
            }
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe AqfSource* GetAqfSource(AqfSource* source)
    {
        return source;
    }

    internal static unsafe AqgBuilder* InitAqgBuilder(AqgBuilder* builder, AqfSource* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe AqhItem* CopyAqhItem(AqgBuilder* builder, AqhItem* item)
    {
        return item;
    }

    internal static unsafe AqhItem* CopyAqhItemSelf(AqhItem* target, AqhItem* item)
    {
        return item;
    }

    internal static unsafe FeHandle* CopyFeVectorBegin(FeVector* vector, FeHandle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe FeHandle* CopyFeVectorEnd(FeVector* vector, FeHandle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    /// <summary>
    /// Shifting right by 5 divides by the 32-byte element size, so a 96-byte span gives 3.
    /// </summary>
    internal static unsafe uint CountFeEntries(FeVector* vector)
    {
        return (uint)(*(int*)((nuint)vector + 4) - *(int*)vector >> 5);
    }

    /// <summary>
    /// Hands the elements to a as one range, begin to end, before the storage goes to c and the
    /// fields are zeroed.
    /// </summary>
    internal static unsafe void ClearFeVector(FeVector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            a(vector, (FdVector*)(*(int*)vector), (FdVector*)(*(int*)((nuint)vector + 4)));
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe AqiSource* GetAqiSource(AqiSource* source)
    {
        return source;
    }

    internal static unsafe AqjBuilder* InitAqjBuilder(AqjBuilder* builder, AqiSource* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe AqkItem* CopyAqkItem(AqjBuilder* builder, AqkItem* item)
    {
        return item;
    }

    internal static unsafe AqkItem* CopyAqkItemSelf(AqkItem* target, AqkItem* item)
    {
        return item;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualFdHandle(FdHandle* left, FdHandle* right)
    {
        return *(int*)left == *(int*)right;
    }

    /// <summary>
    /// Uses 36-byte elements, the same step AdvanceFnRecord takes.
    /// </summary>
    internal static unsafe uint CountFnEntries(FnVector* vector)
    {
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 36);
    }

    internal static unsafe ArhSource* GetArhSource(ArhSource* source)
    {
        return source;
    }

    internal static unsafe ArhBuilder* InitArhBuilder(ArhBuilder* builder, ArhSource* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe ArjItem* CopyArjItem(ArhBuilder* builder, ArjItem* item)
    {
        return item;
    }

    internal static unsafe ArjItem* CopyArjItemSelf(ArjItem* target, ArjItem* item)
    {
        return item;
    }

    /// <summary>
    /// Keeps only the element address. The vector argument is not stored in the iterator.
    /// </summary>
    internal static unsafe DhHandle* InitDhHandle(DhHandle* iterator, uint* pointer, VectorBase* vector)
    {
        *(int*)iterator = (int)pointer;
        return iterator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualDhHandle(DhHandle* left, DhHandle* right)
    {
        return *(int*)left == *(int*)right;
    }

    internal static unsafe FnRef* InitFnRef(FnRef* iterator, DataPointer* data, VectorBase* vector)
    {
        *(int*)iterator = (int)data;
        return iterator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualFnRef(FnRef* left, FnRef* right)
    {
        return *(int*)left == *(int*)right;
    }

    internal static unsafe FsHandle* CopyFsVectorBegin(FsVector* vector, FsHandle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe FsHandle* CopyFsVectorEnd(FsVector* vector, FsHandle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    /// <summary>
    /// Uses 36-byte elements. IsFsVectorEmpty compares begin with end instead of dividing.
    /// </summary>
    internal static unsafe uint CountFsEntries(FsVector* vector)
    {
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 36);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsFsVectorEmpty(FsVector* vector)
    {
        return *(int*)vector == *(int*)((nuint)vector + 4);
    }

    internal static unsafe Ar4Builder* InitAr4Builder(Ar4Builder* builder, Ar5Source* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe Ar6Item* CopyAr6Item(Ar4Builder* builder, Ar6Item* item)
    {
        return item;
    }

    internal static unsafe Ar6Item* CopyAr6ItemSelf(Ar6Item* target, Ar6Item* item)
    {
        return item;
    }

    /// <summary>
    /// As in ReleaseRangeItem, only memory reaches c.
    /// </summary>
    internal static unsafe void ReleaseAr3Item(Ar6Item* allocator, Ar3Item* memory, uint count)
    {
        c((void*)memory);
    }

    internal static unsafe FtSlot* CopyFtVectorBegin(FtVector* vector, FtSlot* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe FtSlot* CopyFtVectorEnd(FtVector* vector, FtSlot* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    /// <summary>
    /// Uses 168-byte elements, so a 336-byte span gives 2.
    /// </summary>
    internal static unsafe uint CountFtEntries(FtVector* vector)
    {
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 168);
    }

    /// <summary>
    /// Hands the 168-byte elements to a as one range before c receives the storage. The fields are
    /// zeroed last, as in the other Clear helpers.
    /// </summary>
    internal static unsafe void ClearFtVector(FtVector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            a(vector, (FtItem*)(*(int*)vector), (FtItem*)(*(int*)((nuint)vector + 4)));
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe Ar7Source* GetAr7Source(Ar7Source* source)
    {
        return source;
    }

    internal static unsafe Ar8Builder* InitAr8Builder(Ar8Builder* builder, Ar7Source* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe Ar9Item* CopyAr9Item(Ar8Builder* builder, Ar9Item* item)
    {
        return item;
    }

    internal static unsafe Ar9Item* CopyAr9ItemSelf(Ar9Item* target, Ar9Item* item)
    {
        return item;
    }

    internal static unsafe F0Handle* CopyF0VectorBegin(F0Vector* vector, F0Handle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe F0Handle* CopyF0VectorEnd(F0Vector* vector, F0Handle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    internal static unsafe uint CountF0Entries(F0Vector* vector)
    {
        // Uses 52-byte elements, the same step DestroyF0Range takes.
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 52);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsF0VectorEmpty(F0Vector* vector)
    {
        return *(int*)vector == *(int*)((nuint)vector + 4);
    }

    /// <summary>
    /// Calls crs on each 52-byte element from first up to, but not including, last. last must lie a
    /// whole number of elements after first.
    /// </summary>
    internal static unsafe void DestroyF0Range(F0Vector* vector, F0Item* first, F0Item* last)
    {
        F0Item* item = first;
        while (item != last)
        {
            crs(item);
            item = (F0Item*)((nuint)item + 52);
        }
    }

    /// <summary>
    /// Follows the ClearRecordVector order, with DestroyF0Range as the per-element step.
    /// </summary>
    internal static unsafe void ClearF0Vector(F0Vector* vector)
    {
        if (*(int*)vector != 0)
        {
            a((VectorBase*)vector);
            DestroyF0Range(vector, (F0Item*)(*(int*)vector), (F0Item*)(*(int*)((nuint)vector + 4)));
            c((void*)(*(int*)vector));
            *(int*)vector = 0;
            *(int*)((nuint)vector + 8) = 0;
            *(int*)((nuint)vector + 4) = 0;
        }
    }

    internal static unsafe AssSource* GetAssSource(AssSource* source)
    {
        return source;
    }

    internal static unsafe AstBuilder* InitAstBuilder(AstBuilder* builder, AssSource* source)
    {
        *(int*)builder = 0;
        *(int*)((nuint)builder + 4) = 0;
        *(int*)((nuint)builder + 8) = 0;
        return builder;
    }

    internal static unsafe AsuItem* CopyAsuItem(AstBuilder* builder, AsuItem* item)
    {
        return item;
    }

    internal static unsafe AsuItem* CopyAsuItemSelf(AsuItem* target, AsuItem* item)
    {
        return item;
    }

    /// <summary>
    /// Only memory reaches c.
    /// </summary>
    internal static unsafe void ReleaseAe0Item(AsuItem* allocator, F0Item* memory, uint count)
    {
        c((void*)memory);
    }

    internal static unsafe F1Handle* CopyF1VectorBegin(F1Vector* vector, F1Handle* result)
    {
        *(int*)result = *(int*)vector;
        return result;
    }

    internal static unsafe F1Handle* CopyF1VectorEnd(F1Vector* vector, F1Handle* result)
    {
        *(int*)result = *(int*)((nuint)vector + 4);
        return result;
    }

    internal static unsafe uint CountF1Entries(F1Vector* vector)
    {
        // Uses 56-byte elements, so a 112-byte span gives 2.
        return (uint)((*(int*)((nuint)vector + 4) - *(int*)vector) / 56);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsF1VectorEmpty(F1Vector* vector)
    {
        // Returns true exactly when begin and end are equal, so a vector cleared to all zeros also
        // counts as empty.
        return *(int*)vector == *(int*)((nuint)vector + 4);
    }
}
