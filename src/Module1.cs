using System;
using System.Diagnostics;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AppSharingClasses;

internal partial class Module1
{
    internal static unsafe NativeBlock* AllocateBlock(NativeAllocator* ctd, uint cte)
    {
        void* ctf = null;
        if (cte != 0)
        {
            // 178956970 is the largest count whose byte size still fits in a 32-bit uint.
            // 178956970 * 24 = 4,294,967,280, while 178956971 * 24 would wrap past 4,294,967,295
            // and allocate a tiny block. Larger counts go through o() and return null. A count of
            // zero skips allocation and returns null without calling o().
            if (cte > 178956970)
            {
                o();
                return null;
            }
            // Each element takes 24 bytes, so a count of 3 requests 72 bytes. The multiply is
            // unchecked, so the cap above must stay in step with this element size.
            ctf = b(cte * 24);
            if (ctf == null)
            {
                // A failed allocation is reported the same way as an oversized count: o() is
                // called and null is returned.
                o();
                return null;
            }
        }
        return (NativeBlock*)ctf;
    }

    /// <summary>
    /// This must match the cap in AllocateBlock and AllocateBlockAt (uint.MaxValue / 24, rounded
    /// down), or callers could ask for counts that overflow there.
    /// </summary>
    internal static unsafe uint MaxElementCount(NativeAllocator* ctd)
    {
        return 178956970u;
    }

    internal static unsafe uint MaxElementCountAlt(NativeAllocator* ctd)
    {
        return 178956970u;
    }

    internal static unsafe NativeBlock* PassThroughBlock(NativeBlock* ctd)
    {
        return ctd;
    }

    internal static unsafe NativeBlock* ForwardBlock(NativeBlock* ctd)
    {
        return ctd;
    }

    internal static unsafe void ResetSlot(NativeBlock* ctd, NativeBlock* cte, NativeSlot* ctf)
    {
    }

    internal static unsafe NativeBlock* AllocateBlockAt(uint ctd, NativeBlock* cte)
    {
        void* ctf = null;
        if (ctd != 0)
        {
            // This is the same overflow cap as AllocateBlock. 178956970 * 24 still fits in 32
            // bits, and a zero count returns null without allocating.
            if (ctd > 178956970)
            {
                o();
                return null;
            }
            // The 24-byte element size is tied to the 178956970 cap; changing one without the
            // other lets the multiply wrap.
            ctf = b(ctd * 24);
            if (ctf == null)
            {
                o();
                return null;
            }
        }
        return (NativeBlock*)ctf;
    }

    internal static unsafe NativeBlock* GetBlockSelf(NativeBlock* ctd)
    {
        return ctd;
    }

    internal static unsafe NativeBlock* GetBlockSource(NativeBlock* ctd)
    {
        return ctd;
    }

    internal static unsafe ResultEntry CreateEntry(NativeBlock* ctd, NativeBlock* cte)
    {
        return default(ResultEntry);
    }

    internal static unsafe void InitializeEntry(NativeBlock* ctd, NativeBlock* cte, NativeSlot* ctf, ResultEntry ctg)
    {
    }

    internal static unsafe NativeBlock* InitializeEntryWithDefaults(NativeBlock* ctd, NativeBlock* cte, NativeBlock* ctf, NativeSlot* ctg)
    {
        ResultEntry cth;
        ResultEntry cti = default(ResultEntry);
        cth = cti;
        // The entry is forwarded with a zero count argument and a default ResultEntry, so callers
        // get a zero-initialised entry.
        return a(ctd, cte, ctf, ctg, 0, cth);
    }

    internal static unsafe void ConfigureSlot(NativeSlot* ctd, NativeBlock* cte)
    {
    }

    internal static unsafe NativeBlock* ReturnNullBlock(NativeBlock* ctd)
    {
        return null;
    }

    internal static unsafe void AttachAllocator(NativeAllocator* ctd, NativeBlock* cte)
    {
    }

    internal static unsafe void DetachAllocator(NativeAllocator* ctd, NativeBlock* cte)
    {
    }

    internal static unsafe NativeBlock* PassThroughSelf(NativeBlock* ctd)
    {
        return ctd;
    }

    /// <summary>
    /// The short at offset 0 and the four 32-bit fields at 4, 8, 12 and 16 are zeroed.
    /// ReleaseSessionState reads those same four fields, so a record cleared here and never filled
    /// passes zeros rather than leftover memory.
    /// </summary>
    internal static unsafe FrameMetadata* ClearSessionState(FrameMetadata* ctd)
    {
        *(short*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        *(int*)((nuint)ctd + 12) = 0;
        *(int*)((nuint)ctd + 16) = 0;
        return ctd;
    }

    internal static unsafe void ReleaseSessionState(FrameMetadata* ctd)
    {
        // The four fields are freed in offset order but are not zeroed afterwards. Calling
        // ReleaseSessionState twice without ClearSessionState in between passes the same pointers
        // to e() again.
        e((void*)*(int*)((nuint)ctd + 4));
        e((void*)*(int*)((nuint)ctd + 8));
        e((void*)*(int*)((nuint)ctd + 12));
        e((void*)*(int*)((nuint)ctd + 16));
    }

    internal static unsafe void SendPacket(PacketSender* ctd, int cte, byte ctf, uint ctg, ushort cth, byte* cti)
    {
    }

    internal static unsafe void SubmitPacketRequest(PacketSender* ctd, int cte, PacketPayload* ctf)
    {
    }

    internal static unsafe void CancelPacketRequest(PacketSender* ctd, int cte)
    {
    }

    internal static unsafe void SetPacketRegion(PacketSender* ctd, int cte, uint ctf, uint ctg, uint cth, uint cti)
    {
    }

    internal static unsafe void SetPacketValue(PacketSender* ctd, int cte, uint ctf)
    {
    }

    internal static unsafe ResetRecord* ResetRecordState(ResetRecord* ctd)
    {
        *(int*)ctd = -1;
        *(sbyte*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        *(int*)((nuint)ctd + 12) = 0;
        *(int*)((nuint)ctd + 16) = 0;
        *(int*)((nuint)ctd + 20) = 0;
        *(int*)((nuint)ctd + 24) = 0;
        *(int*)((nuint)ctd + 28) = 0;
        *(int*)((nuint)ctd + 32) = 0;
        *(int*)((nuint)ctd + 36) = 0;
        *(int*)((nuint)ctd + 40) = 0;
        *(int*)((nuint)ctd + 44) = 0;
        return ctd;
    }

    internal static unsafe uint GetStatusCode(SessionContext* ctd)
    {
        // The status is stored as an int at offset 32 and returned reinterpreted as uint, so -1
        // comes back as 4294967295.
        return (uint)(*(int*)((nuint)ctd + 32));
    }

    internal static unsafe ChannelInfo GetChannelInfo(SessionContext* ctd)
    {
        return a((ChannelKind)(*(int*)((nuint)ctd + 24)));
    }

    internal static unsafe void OnNotifierTimeout(ClientNotifier* ctd, uint cte)
    {
    }

    internal static unsafe void NotifyClientState(ClientNotifier* ctd, uint cte, byte ctf)
    {
        // The word at offset 4 is a 32-bit pointer to another object whose ClientHandle sits 12
        // bytes in. The int arithmetic relies on a 32-bit process.
        GetClientTarget((ClientHandle*)(*(int*)((nuint)ctd + 4) + 12)).NotifyStatusChanged(((int)ctf));
    }

    internal static unsafe void HandleRpsiMessage(ClientNotifier* ctd, uint cte, ulong ctf)
    {
        // Every picture-loss message writes this line to the console before it is forwarded.
        Console.WriteLine("Got RPSI!!!");
        // The 64-bit argument is truncated to int before forwarding, so only its low 32 bits reach
        // the client.
        GetClientTarget((ClientHandle*)(*(int*)((nuint)ctd + 4) + 12)).NotifyStatusChanged(((int)ctf));
    }

    internal static unsafe void ForwardEvent(EventRouter* ctd, uint cte, byte ctf, uint ctg)
    {
        // The word at offset 4 of the router is taken as the ChannelState pointer. The byte and
        // uint arguments are widened or reinterpreted as int.
        EnqueueChannelEntry((ChannelState*)(*(int*)((nuint)ctd + 4)), cte, ((int)ctf), ((int)ctg));
    }

    internal static unsafe int WriteBufferToTarget(WriteTarget* ctd, int cte, void* ctf, int ctg)
    {
        // The whole buffer is handed over, and ctg is reported back as the number of bytes
        // written. The cte argument is ignored.
        GetSessionHost((SessionHandle*)((nuint)ctd + 4)).SendRtp(ctf, (uint)ctg);
        return ctg;
    }

    internal static unsafe int SendBufferToTarget(WriteTarget* ctd, int cte, void* ctf, int ctg)
    {
        // This behaves exactly like WriteBufferToTarget: same call, same return value, and cte is
        // ignored.
        GetSessionHost((SessionHandle*)((nuint)ctd + 4)).SendRtp(ctf, (uint)ctg);
        return ctg;
    }

    internal static unsafe void UpdateMetric(MetricSink* ctd, uint cte, uint ctf)
    {
    }

    internal static unsafe int ProcessRequest(RequestProcessor* ctd, byte* cte, ushort ctf, RequestContext* ctg)
    {
        return 0;
    }

    internal static unsafe void SetChannelBounds(ChannelState* ctd, int cte, int ctf, int ctg)
    {
        *(int*)((nuint)ctd + 168) = cte;
        *(int*)((nuint)ctd + 172) = ctf;
        *(int*)((nuint)ctd + 176) = ctg;
    }

    internal static unsafe void ResetPendingFlag(ChannelState* ctd)
    {
        *(sbyte*)((nuint)ctd + 93) = 0;
    }

    internal static unsafe void* AcquireHandle(HandleHolder* ctd, uint cte)
    {
        // Bit 0 of cte decides whether the block is freed after b() runs. The pointer is returned
        // either way, so when the bit is set the caller gets back memory that has already been
        // released.
        b(ctd);
        if ((cte & 1u) != 0)
            c((void*)ctd);
        return ctd;
    }

    internal static unsafe void* AcquireRef(RefHolder* ctd, uint cte)
    {
        // This follows the same rule as AcquireHandle. a() always runs, and bit 0 of cte also
        // frees ctd.
        a(ctd);
        if ((cte & 1u) != 0)
            c((void*)ctd);
        return ctd;
    }

    internal static unsafe void SendChannelData(ChannelState* ctd, byte* cte, int ctf, RequestContext* ctg)
    {
    }

    internal static unsafe void EnqueueChannelEntry(ChannelState* ctd, uint cte, int ctf, int ctg)
    {
        ChannelState* cth;
        // The GCHandle slot of a ChannelState is at offset 12. Every channel call below reaches
        // its RTPClientInterface through that slot.
        cth = (ChannelState*)((nuint)ctd + 12);
        // The bitrate is reported before the statistics.
        GetClientTarget((ClientHandle*)cth).NotifyBitrateChanged(((int)cte));
        GetClientTarget((ClientHandle*)cth).NotifyStatistics(ctf, ctg, c(ctd), a(ctd));
    }

    internal static unsafe void SetChannelMode(ChannelState* ctd, int cte)
    {
    }

    internal static unsafe void ResetTransientFlag(ChannelState* ctd)
    {
        *(sbyte*)((nuint)ctd + 72) = 0;
    }

    internal static unsafe void SetChannelActive(ChannelState* ctd, [MarshalAs(UnmanagedType.U1)] bool cte)
    {
        // Byte 95 is set once, and only while both byte 8 and byte 95 are zero. It is never
        // cleared here. Byte 92 is overwritten on every call with the client's answer.
        if (*(byte*)((nuint)ctd + 8) == 0 && *(byte*)((nuint)ctd + 95) == 0)
            *(sbyte*)((nuint)ctd + 95) = 1;
        *(bool*)((nuint)ctd + 92) = GetClientTarget((ClientHandle*)((nuint)ctd + 12)).RequestKeyFrame(cte);
    }

    internal static unsafe void CopyChannelHeader(ChannelState* ctd, HeaderBuffer* cte, ChannelHeader* ctf)
    {
        *(short*)((nuint)cte + 12 + 2) = *(short*)((nuint)ctf + 24);
        *(int*)((nuint)cte + 8) = 8;
        *(int*)((nuint)cte + 12 + 8) = *(sbyte*)((nuint)ctf + 36);
        *(byte*)((nuint)cte + 12) = *(byte*)((nuint)ctf + 26);
        *(sbyte*)((nuint)cte + 12 + 6) = (sbyte)(*(byte*)((nuint)ctf + 28));
        *(short*)((nuint)cte + 12 + 4) = (short)(*(int*)((nuint)ctf + 32));
        *(byte*)((nuint)cte + 12 + 7) = *(byte*)((nuint)ctf + 29);
        *(short*)((nuint)ctd + 74) = (short)(*(ushort*)((nuint)ctd + 74) + 1 & 32767);
    }

    internal static unsafe void FlushChannel(ChannelState* ctd)
    {
    }

    internal static unsafe void UpdateChannel(ChannelState* ctd, int cte, int ctf)
    {
        GetClientTarget((ClientHandle*)((nuint)ctd + 12)).NotifyStatistics(cte, ctf, c(ctd), a(ctd));
    }

    internal static unsafe void SetChannelLevel(ChannelState* ctd, int cte)
    {
        GetClientTarget((ClientHandle*)((nuint)ctd + 12)).NotifyStatusChanged(cte);
    }

    internal static unsafe void SubmitChannel(ChannelState* ctd, int cte)
    {
        GetClientTarget((ClientHandle*)((nuint)ctd + 12)).NotifyStatusChanged(cte);
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ClientHandle* AllocClientHandle(ClientHandle* ctd)
    {
        // The handle starts with no target. SetClientTarget fills it in, and FreeClientHandle must
        // release it, or the handle stays allocated. The handle is stored as a 32-bit int, which
        // assumes a 32-bit process.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        *(int*)ctd = (int)ptr.ToPointer();
        return ctd;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeClientHandle(ClientHandle* ctd)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        // After Free the slot is zeroed, so a later GetClientTarget on this record does not reuse
        // the released handle value.
        gCHandle.Free();
        *(int*)ctd = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ClientHandle* SetClientTarget(ClientHandle* ctd, RTPClientInterface cte)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        // The target is replaced in place, so the same handle value stays valid across target
        // changes.
        gCHandle.Target = (object)cte;
        return ctd;
    }

    [SecuritySafeCritical]
    internal static unsafe RTPClientInterface GetClientTarget(ClientHandle* ctd)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        // The cast throws InvalidCastException if the target is not an RTPClientInterface. An
        // empty target comes back as null, and the next member call on it throws.
        return (RTPClientInterface)gCHandle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe SessionHandle* AllocSessionHandle(SessionHandle* ctd)
    {
        // This is the session-side twin of AllocClientHandle. It starts with no target and must be
        // released with FreeSessionHandle.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        *(int*)ctd = (int)ptr.ToPointer();
        return ctd;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeSessionHandle(SessionHandle* ctd)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(int*)ctd = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe SessionHandle* SetSessionTarget(SessionHandle* ctd, SessionClient cte)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = (object)cte;
        return ctd;
    }

    [SecuritySafeCritical]
    internal static unsafe SessionClient GetSessionTarget(SessionHandle* ctd)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        return (SessionClient)gCHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe SessionClient GetSessionHost(SessionHandle* ctd)
    {
        IntPtr value = new IntPtr(*(int*)ctd);
        GCHandle gCHandle = (GCHandle)value;
        // This is identical to GetSessionTarget. The target must be a SessionClient or the cast
        // throws.
        return (SessionClient)gCHandle.Target;
    }

    internal static unsafe NativeBuffer2* AppendString(NativeBuffer2* ctd, uint cte, sbyte* ctf)
    {
        uint cth;
        // An empty string gives length 0 without scanning.
        if (*(sbyte*)ctf == 0)
        {
            cth = 0;
        }
        else
        {
            byte* ctg = (byte*)ctf;
            do
            {
                ctg = ((byte*)((nuint)ctg + 1));
            }
            while (*(sbyte*)ctg != 0);
            // The length counts bytes before the terminator, so "abc" gives 3.
            cth = ((uint)(long)((nuint)ctg - (nuint)ctf));
        }
        return a(ctd, cte, ctf, cth);
    }

    internal static unsafe NativeBuffer2* GetBuilderBuffer(NativeBuffer2* ctd)
    {
        return ctd;
    }

    [SpecialName]
    internal static unsafe FlagSet* CombineFlags(FlagSet* ctd, FlagSet* cte)
    {
        cry((void*)ctd, (void*)cte);
        return ctd;
    }

    [SpecialName]
    internal static unsafe ByteRange* AssignByteRange(ByteRange* ctd, ByteRange* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        a(ctd, cte);
        return ctd;
    }

    internal static unsafe void ClearByteRange(ByteRange* ctd)
    {
    }

    [SpecialName]
    internal static unsafe StringConcat* ConcatStrings(StringConcat* ctd, StringConcat* cte)
    {
        return ctd;
    }

    internal static unsafe void DisposeInnerWrapper(WrapperBase* ctd)
    {
        // The inner wrapper is embedded 4 bytes into the outer object.
        c((InnerWrapper*)((nuint)ctd + 4));
    }

    internal static unsafe void ReleaseInnerWrapper(WrapperBase* ctd)
    {
        b((InnerWrapper*)((nuint)ctd + 4));
    }

    internal static unsafe void CleanupCleanupTarget(CleanupTarget* ctd)
    {
    }

    internal static unsafe void DestroyTarget(DestroyTarget* ctd)
    {
        a((NativeBuffer2*)ctd, true, 0u);
    }

    internal static unsafe void DestroyNestedTarget(NestedDestroyable* ctd)
    {
        // The nested buffer sits 4 bytes in, and it is destroyed with the same arguments as
        // DestroyTarget.
        a((NativeBuffer2*)((nuint)ctd + 4), true, 0u);
    }

    internal static unsafe WrapperInstance* CreateWrapperInstance(BasicKindSource* ctd)
    {
        // 100 bytes are reserved for the instance. If a() throws, the finally block frees it. A
        // failed allocation returns null without calling a().
        BasicKindSource* ptr = (BasicKindSource*)b(100u);
        bool ctf = false;
        BasicKindSource* result;
        try
        {
            if (ptr != null)
            {
                result = a(ptr, ctd);
                ctf = true;
            }
            else
            {
                result = null;
                ctf = true;
            }
        }
        finally
        {
            if (!ctf)
            {
                c((void*)ptr);
            }
        }
        return (WrapperInstance*)result;
    }

    internal static unsafe ClassKind ClassifyBasic(BasicKindSource* ctd)
    {
        return ClassKind.Basic;
    }

    internal static unsafe ClassKind ClassifyExtended(ExtendedKindSource* ctd)
    {
        return ClassKind.Extended;
    }

    internal static unsafe ClassKind ClassifyFull(FullKindSource* ctd)
    {
        return ClassKind.Full;
    }

    internal static unsafe OwnerRef* SetOwner(OwnerRef* ctd, OwnerTarget* cte)
    {
        *(int*)ctd = (int)cte;
        return ctd;
    }

    internal static unsafe OwnerTarget* GetOwner(OwnerRef* ctd)
    {
        return (OwnerTarget*)(*(int*)ctd);
    }

    internal static unsafe void DisposeRecordVector(RecordVector* ctd)
    {
        ClearRecordVector(ctd);
    }

    internal static unsafe void DisposePointerVector(PointerVector* ctd)
    {
        ClearPointerVector(ctd);
    }

    /// <summary>
    /// The begin pointer is word 0 of the vector and the end pointer is word 4; the capacity is at
    /// 8.
    /// </summary>
    internal static unsafe DhHandle* CopyFirstPointer(PointerVector* ctd, DhHandle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe DhHandle* CopyLastPointer(PointerVector* ctd, DhHandle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFdHandle(FdHandle* ctd, FdHandle* cte)
    {
        return !(*(int*)ctd == *(int*)cte);
    }

    internal static unsafe void DisposeFnRange(FnVector* ctd)
    {
        a(ctd);
    }

    internal static unsafe FnRef* CopyFirstFnRef(FnVector* ctd, FnRef* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe FnRef* CopyLastFnRef(FnVector* ctd, FnRef* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentDhHandle(DhHandle* ctd, DhHandle* cte)
    {
        return !(*(int*)ctd == *(int*)cte);
    }

    internal static unsafe DataPointer* GetFnDataPointer(FnRef* ctd)
    {
        return (DataPointer*)(*(int*)ctd);
    }

    internal static unsafe FnRef* AdvanceFnRecord(FnRef* ctd)
    {
        *(int*)ctd = *(int*)ctd + 36;
        return ctd;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFnRef(FnRef* ctd, FnRef* cte)
    {
        return !(*(int*)ctd == *(int*)cte);
    }

    internal static unsafe void DisposeFsVector(FsVector* ctd)
    {
        a(ctd);
    }

    internal static unsafe void DisposeFtVector(FtVector* ctd)
    {
        ClearFtVector(ctd);
    }

    internal static unsafe void DisposeF0Vector(F0Vector* ctd)
    {
        ClearF0Vector(ctd);
    }

    internal static unsafe void DisposeF1Vector(F1Vector* ctd)
    {
        a(ctd);
    }

    internal static unsafe void DisposeQueueRef(QueueRef* ctd)
    {
        a(ctd);
    }

    internal static unsafe void DisposeSpanVector(SpanVector* ctd)
    {
        a(ctd);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDifferentFtSlot(FtSlot* ctd, FtSlot* cte)
    {
        return !(*(int*)ctd == *(int*)cte);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsQueueEmpty(QueueView* ctd)
    {
        return !(*(int*)((nuint)ctd + 60) == *(int*)((nuint)ctd + 60 + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsRingEmpty(RingView* ctd)
    {
        return !(*(int*)((nuint)ctd + 60) == *(int*)((nuint)ctd + 60 + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPoolEmpty(PoolView* ctd)
    {
        return !(*(int*)((nuint)ctd + 60) == *(int*)((nuint)ctd + 60 + 4));
    }

    internal static unsafe void ReleaseCountedRefA(CountedRefA* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe void ReleaseCountedRefB(CountedRefB* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe void ReleaseRefFirst(RefFirst* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe void ReleaseRefSecond(RefSecond* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe void ReleaseAnjBuilder(AnjBuilder* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe AnkItem* AssignAnkItem(AnjBuilder* ctd, AnkItem* cte)
    {
        return cte;
    }

    internal static unsafe AnkItem* CopyAnkItem(AnkItem* ctd, AnkItem* cte)
    {
        return cte;
    }

    internal static unsafe InitHandle* InitHandleWithId(InitHandle* ctd, IdSource* cte, IdTag* ctf)
    {
        *(int*)ctd = (int)cte;
        return ctd;
    }

    internal static unsafe IdHandle* InitIdHandle(IdHandle* ctd, IdSource* cte, IdTag* ctf)
    {
        *(int*)ctd = (int)cte;
        return ctd;
    }

    internal static unsafe ErHandle* CopyRecordVectorBegin(RecordVector* ctd, ErHandle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe ErHandle* CopyRecordVectorEnd(RecordVector* ctd, ErHandle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountRecords(RecordVector* ctd)
    {
        // Records are 272 bytes, so a span of 544 bytes counts 2. The division assumes the begin
        // and end pointers differ by a whole number of records.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 272);
    }

    internal static unsafe void DestroyRecordRange(RecordVector* ctd, RecordItem* cte, RecordItem* ctf)
    {
        RecordItem* ctg = cte;
        // An empty range destroys nothing.
        if (ctg != ctf)
        {
            do
            {
                crj(ctg);
                // The stride must equal the 272-byte record size, or the loop never lands exactly
                // on the end pointer.
                ctg = (RecordItem*)((nuint)ctg + 272);
            }
            while (ctg != ctf);
        }
    }

    internal static unsafe void ClearRecordVector(RecordVector* ctd)
    {
        // A null begin pointer means no storage was ever allocated, and the whole clear is
        // skipped. The three words are zeroed after freeing, so a second call does nothing.
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            // Elements are destroyed before their storage is released. Reversing these two steps
            // would run destructors on freed memory.
            DestroyRecordRange(ctd, (RecordItem*)(*(int*)ctd), (RecordItem*)(*(int*)((nuint)ctd + 4)));
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe RangeSource* GetRangeSource(RangeSource* ctd)
    {
        return ctd;
    }

    internal static unsafe RangeBuilder* InitRangeBuilder(RangeBuilder* ctd, RangeSource* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe RangeItem* CopyRangeItem(RangeBuilder* ctd, RangeItem* cte)
    {
        return cte;
    }

    internal static unsafe RangeItem* CopyRangeItemSelf(RangeItem* ctd, RangeItem* cte)
    {
        return cte;
    }

    internal static unsafe void ReleaseRangeItem(RangeItem* ctd, RecordItem* cte, uint ctf)
    {
        // Only cte is freed. The count ctf is not used.
        c((void*)cte);
    }

    internal static unsafe uint CountPointers(PointerVector* ctd)
    {
        // The entries are 4-byte pointers, so the byte span is shifted right by 2: 12 bytes gives
        // 3.
        return (uint)(*(int*)((nuint)ctd + 4) - *(int*)ctd >> 2);
    }

    internal static unsafe void ClearPointerVector(PointerVector* ctd)
    {
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            // Pointer entries need no per-element teardown, so the storage is freed directly.
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe SourceBuffer* GetSourceBuffer(SourceBuffer* ctd)
    {
        return ctd;
    }

    internal static unsafe BufferBuilder* InitBufferBuilder(BufferBuilder* ctd, SourceBuffer* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe BufferItem* CopyBufferItem(BufferBuilder* ctd, BufferItem* cte)
    {
        return cte;
    }

    internal static unsafe BufferItem* CopyBufferItemSelf(BufferItem* ctd, BufferItem* cte)
    {
        return cte;
    }

    internal static unsafe void ReleaseQeItem(QeItem* ctd)
    {
        c((void*)(*(int*)ctd));
    }

    internal static unsafe FdHandle* CopyFdVectorBegin(FdVector* ctd, FdHandle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe FdHandle* CopyFdVectorEnd(FdVector* ctd, FdHandle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountFdEntries(FdVector* ctd)
    {
        // Entries are 52 bytes, so 104 bytes gives 2.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 52);
    }

    internal static unsafe void ClearFdVector(FdVector* ctd)
    {
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            FdItem* ctf = (FdItem*)(*(int*)((nuint)ctd + 4));
            FdItem* ctg = (FdItem*)(*(int*)ctd);
            if (ctg != ctf)
            {
                do
                {
                    // Each 52-byte item is torn down in place before the storage is freed.
                    a(ctg, 0);
                    ctg = (FdItem*)((nuint)ctg + 52);
                }
                while (ctg != ctf);
            }
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe AqfSource* GetAqfSource(AqfSource* ctd)
    {
        return ctd;
    }

    internal static unsafe AqgBuilder* InitAqgBuilder(AqgBuilder* ctd, AqfSource* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe AqhItem* CopyAqhItem(AqgBuilder* ctd, AqhItem* cte)
    {
        return cte;
    }

    internal static unsafe AqhItem* CopyAqhItemSelf(AqhItem* ctd, AqhItem* cte)
    {
        return cte;
    }

    internal static unsafe FeHandle* CopyFeVectorBegin(FeVector* ctd, FeHandle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe FeHandle* CopyFeVectorEnd(FeVector* ctd, FeHandle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountFeEntries(FeVector* ctd)
    {
        // Entries are 32 bytes, so the span is shifted right by 5: 96 bytes gives 3.
        return (uint)(*(int*)((nuint)ctd + 4) - *(int*)ctd >> 5);
    }

    internal static unsafe void ClearFeVector(FeVector* ctd)
    {
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            // The elements between begin and end are destroyed before the storage is freed.
            a(ctd, (FdVector*)(*(int*)ctd), (FdVector*)(*(int*)((nuint)ctd + 4)));
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe AqiSource* GetAqiSource(AqiSource* ctd)
    {
        return ctd;
    }

    internal static unsafe AqjBuilder* InitAqjBuilder(AqjBuilder* ctd, AqiSource* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe AqkItem* CopyAqkItem(AqjBuilder* ctd, AqkItem* cte)
    {
        return cte;
    }

    internal static unsafe AqkItem* CopyAqkItemSelf(AqkItem* ctd, AqkItem* cte)
    {
        return cte;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualFdHandle(FdHandle* ctd, FdHandle* cte)
    {
        return *(int*)ctd == *(int*)cte;
    }

    internal static unsafe uint CountFnEntries(FnVector* ctd)
    {
        // Entries are 36 bytes, matching the stride of AdvanceFnRecord.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 36);
    }

    internal static unsafe ArhSource* GetArhSource(ArhSource* ctd)
    {
        return ctd;
    }

    internal static unsafe ArhBuilder* InitArhBuilder(ArhBuilder* ctd, ArhSource* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe ArjItem* CopyArjItem(ArhBuilder* ctd, ArjItem* cte)
    {
        return cte;
    }

    internal static unsafe ArjItem* CopyArjItemSelf(ArjItem* ctd, ArjItem* cte)
    {
        return cte;
    }

    internal static unsafe DhHandle* InitDhHandle(DhHandle* ctd, uint* cte, VectorBase* ctf)
    {
        *(int*)ctd = (int)cte;
        return ctd;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualDhHandle(DhHandle* ctd, DhHandle* cte)
    {
        return *(int*)ctd == *(int*)cte;
    }

    internal static unsafe FnRef* InitFnRef(FnRef* ctd, DataPointer* cte, VectorBase* ctf)
    {
        *(int*)ctd = (int)cte;
        return ctd;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualFnRef(FnRef* ctd, FnRef* cte)
    {
        return *(int*)ctd == *(int*)cte;
    }

    internal static unsafe FsHandle* CopyFsVectorBegin(FsVector* ctd, FsHandle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe FsHandle* CopyFsVectorEnd(FsVector* ctd, FsHandle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountFsEntries(FsVector* ctd)
    {
        // Entries are 36 bytes.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 36);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsFsVectorEmpty(FsVector* ctd)
    {
        // The vector is empty when begin equals end, and that includes a vector that was never
        // allocated, where both are zero.
        return *(int*)ctd == *(int*)((nuint)ctd + 4);
    }

    internal static unsafe Ar4Builder* InitAr4Builder(Ar4Builder* ctd, Ar5Source* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe Ar6Item* CopyAr6Item(Ar4Builder* ctd, Ar6Item* cte)
    {
        return cte;
    }

    internal static unsafe Ar6Item* CopyAr6ItemSelf(Ar6Item* ctd, Ar6Item* cte)
    {
        return cte;
    }

    internal static unsafe void ReleaseAr3Item(Ar6Item* ctd, Ar3Item* cte, uint ctf)
    {
        c((void*)cte);
    }

    internal static unsafe FtSlot* CopyFtVectorBegin(FtVector* ctd, FtSlot* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe FtSlot* CopyFtVectorEnd(FtVector* ctd, FtSlot* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountFtEntries(FtVector* ctd)
    {
        // Entries are 168 bytes.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 168);
    }

    internal static unsafe void ClearFtVector(FtVector* ctd)
    {
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            // The elements are destroyed first, then the storage is freed, then begin, end and
            // capacity are zeroed.
            a(ctd, (afe*)(*(int*)ctd), (afe*)(*(int*)((nuint)ctd + 4)));
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe Ar7Source* GetAr7Source(Ar7Source* ctd)
    {
        return ctd;
    }

    internal static unsafe Ar8Builder* InitAr8Builder(Ar8Builder* ctd, Ar7Source* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe Ar9Item* CopyAr9Item(Ar8Builder* ctd, Ar9Item* cte)
    {
        return cte;
    }

    internal static unsafe Ar9Item* CopyAr9ItemSelf(Ar9Item* ctd, Ar9Item* cte)
    {
        return cte;
    }

    internal static unsafe F0Handle* CopyF0VectorBegin(F0Vector* ctd, F0Handle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe F0Handle* CopyF0VectorEnd(F0Vector* ctd, F0Handle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountF0Entries(F0Vector* ctd)
    {
        // Entries are 52 bytes, the same stride DestroyF0Range steps by.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 52);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsF0VectorEmpty(F0Vector* ctd)
    {
        return *(int*)ctd == *(int*)((nuint)ctd + 4);
    }

    internal static unsafe void DestroyF0Range(F0Vector* ctd, F0Item* cte, F0Item* ctf)
    {
        F0Item* ctg = cte;
        if (ctg != ctf)
        {
            do
            {
                crs(ctg);
                // The stride must match the 52-byte F0 entry size.
                ctg = (F0Item*)((nuint)ctg + 52);
            }
            while (ctg != ctf);
        }
    }

    internal static unsafe void ClearF0Vector(F0Vector* ctd)
    {
        if (*(int*)ctd != 0)
        {
            a((VectorBase*)ctd);
            // The elements are destroyed before their storage is freed. Zeroing afterwards makes a
            // repeated clear a no-op.
            DestroyF0Range(ctd, (F0Item*)(*(int*)ctd), (F0Item*)(*(int*)((nuint)ctd + 4)));
            c((void*)(*(int*)ctd));
            *(int*)ctd = 0;
            *(int*)((nuint)ctd + 8) = 0;
            *(int*)((nuint)ctd + 4) = 0;
        }
    }

    internal static unsafe AssSource* GetAssSource(AssSource* ctd)
    {
        return ctd;
    }

    internal static unsafe AstBuilder* InitAstBuilder(AstBuilder* ctd, AssSource* cte)
    {
        *(int*)ctd = 0;
        *(int*)((nuint)ctd + 4) = 0;
        *(int*)((nuint)ctd + 8) = 0;
        return ctd;
    }

    internal static unsafe AsuItem* CopyAsuItem(AstBuilder* ctd, AsuItem* cte)
    {
        return cte;
    }

    internal static unsafe AsuItem* CopyAsuItemSelf(AsuItem* ctd, AsuItem* cte)
    {
        return cte;
    }

    internal static unsafe void ReleaseAe0Item(AsuItem* ctd, F0Item* cte, uint ctf)
    {
        c((void*)cte);
    }

    internal static unsafe F1Handle* CopyF1VectorBegin(F1Vector* ctd, F1Handle* cte)
    {
        *(int*)cte = *(int*)ctd;
        return cte;
    }

    internal static unsafe F1Handle* CopyF1VectorEnd(F1Vector* ctd, F1Handle* cte)
    {
        *(int*)cte = *(int*)((nuint)ctd + 4);
        return cte;
    }

    internal static unsafe uint CountF1Entries(F1Vector* ctd)
    {
        // Entries are 56 bytes, so 112 bytes gives 2.
        return (uint)((*(int*)((nuint)ctd + 4) - *(int*)ctd) / 56);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsF1VectorEmpty(F1Vector* ctd)
    {
        return *(int*)ctd == *(int*)((nuint)ctd + 4);
    }
}
