// Stand-in for the product's native RTP channel and decoder, the C++ objects behind
// RTPClientInterface. A plain stand-in with no real RTP stack: frames are cut into RTP packets and
// handed to the session, the channel counts what it sends and reports it, and the decoder keeps
// what it is given.
using System;
using System.Threading;
using AppSharingClasses;

internal partial class Module1
{
    // ChannelState, 200 bytes:
    //   4    SessionHandle of the SessionClient the packets go to (WriteBufferToTarget reads it)
    //   12   ClientHandle of the RTPClientInterface
    //   16   int packets sent
    //   20   int bytes sent since the last report
    //   24   int tick count of the last report
    //   28   int bitrate of the last report (bits per second), -1 before the first one
    //   32   int NACKs received; no RTCP reaches this stand-in, so nothing raises it
    //   36   int tick count at creation
    //   40   double output rate of the last report window (kbit/s)
    //   48   int processing level, 52 int decoding level, 56 int buffer depth
    //   74   short packet sequence (CopyChannelHeader), 93 byte started (StartChannel, Stop)
    //   168, 172, 176 int bounds (SetChannelBounds)
    // NativeDecoder, 56 bytes:
    //   0    ClientHandle of the RTPClientInterface
    //   8    SessionContext* last packet pushed
    //   16   int packets pushed
    //   24   double rate

    /// <summary>
    /// Milliseconds between two statistics reports of ProcessChannel.
    /// </summary>
    private const int ChannelReportInterval = 1000;

    /// <summary>
    /// Milliseconds the process and decode loops sleep between passes.
    /// </summary>
    private const int ChannelPassInterval = 50;

    /// <summary>
    /// Largest frame slice carried by one packet.
    /// </summary>
    private const int ChannelPayloadSize = 1200;

    internal static unsafe ChannelState* CreateChannelState(ChannelState* state, SessionClient session, RTPClientInterface client, bool decode)
    {
        byte* block = (byte*)state;
        for (int index = 0; index < 200; index++)
        {
            block[index] = 0;
        }
        SetSessionTarget(AllocSessionHandle((SessionHandle*)(block + 4)), session);
        SetClientTarget(AllocClientHandle((ClientHandle*)(block + 12)), client);
        *(int*)(block + 24) = Environment.TickCount;
        *(int*)(block + 28) = -1;
        *(int*)(block + 36) = Environment.TickCount;
        return state;
    }

    /// <summary>
    /// The channel's destructor: frees the two handles. The caller frees the block.
    /// </summary>
    internal static unsafe void DestroyChannelState(ChannelState* state)
    {
        FreeClientHandle((ClientHandle*)((byte*)state + 12));
        FreeSessionHandle((SessionHandle*)((byte*)state + 4));
    }

    internal static unsafe void StartChannel(ChannelState* state)
    {
        *((byte*)state + 93) = 1;
    }

    /// <summary>
    /// Once per report interval, measures the output rate from the bytes sent and reports it: a
    /// changed bitrate goes out with the statistics through EnqueueChannelEntry, an unchanged one
    /// only as statistics through UpdateChannel. Returns the milliseconds to sleep.
    /// </summary>
    internal static unsafe int ProcessChannel(ChannelState* state)
    {
        byte* block = (byte*)state;
        int now = Environment.TickCount;
        int elapsed = now - *(int*)(block + 24);
        if (elapsed >= ChannelReportInterval)
        {
            int bytes = Interlocked.Exchange(ref *(int*)(block + 20), 0);
            int bitrate = (int)(bytes * 8000L / elapsed);
            *(double*)(block + 40) = bitrate / 1000.0;
            *(int*)(block + 24) = now;
            // No receiver reports reach this stand-in, so fraction lost and round-trip time are 0.
            if (bitrate != *(int*)(block + 28))
            {
                *(int*)(block + 28) = bitrate;
                EnqueueChannelEntry(state, (uint)bitrate, 0, 0);
            }
            else
            {
                UpdateChannel(state, 0, 0);
            }
        }
        return ChannelPassInterval;
    }

    /// <summary>
    /// Nothing is decoded here (the decoder only keeps the packets pushed to it); returns the
    /// milliseconds to sleep.
    /// </summary>
    internal static unsafe int DecodeChannel(ChannelState* state)
    {
        return ChannelPassInterval;
    }

    internal static unsafe void SetChannelProcessingLevel(ChannelState* state, int level)
    {
        *(int*)((byte*)state + 48) = level;
    }

    internal static unsafe void SetChannelDecodingLevel(ChannelState* state, int level)
    {
        *(int*)((byte*)state + 52) = level;
    }

    internal static unsafe void SetChannelBufferDepth(ChannelState* state, int depth)
    {
        *(int*)((byte*)state + 56) = depth;
    }

    /// <summary>
    /// Cuts the frame (int byte count at 0, bytes from 4) into packets of at most
    /// ChannelPayloadSize bytes. Each packet is a 12-byte RTP header (version 2, payload type 96,
    /// marker on the frame's last packet, the sequence CopyChannelHeader advances, a 90 kHz
    /// timestamp, the block's address as SSRC), the payload descriptor CopyChannelHeader builds
    /// from the header, then the slice; it goes to the session through WriteBufferToTarget.
    /// Frames are dropped while the channel is stopped.
    /// </summary>
    internal static unsafe void SubmitChannelFrame(ChannelState* state, FrameData* frame, ChannelHeader* header, FrameMetadata* metadata)
    {
        byte* block = (byte*)state;
        if (block[93] == 0)
        {
            return;
        }
        int length = *(int*)frame;
        byte* data = (byte*)frame + 4;
        byte* descriptor = stackalloc byte[24];
        byte* packet = (byte*)AllocateMemory(12 + 24 + ChannelPayloadSize);
        uint timestamp = (uint)Environment.TickCount * 90u;
        uint ssrc = (uint)(ulong)state;
        int offset = 0;
        do
        {
            int slice = Math.Min(ChannelPayloadSize, length - offset);
            CopyChannelHeader(state, (HeaderBuffer*)descriptor, header);
            ushort sequence = *(ushort*)(block + 74);
            packet[0] = 0x80;
            packet[1] = (byte)((offset + slice == length ? 0x80 : 0) | 96);
            packet[2] = (byte)(sequence >> 8);
            packet[3] = (byte)sequence;
            for (int index = 0; index < 4; index++)
            {
                packet[4 + index] = (byte)(timestamp >> (24 - 8 * index));
                packet[8 + index] = (byte)(ssrc >> (24 - 8 * index));
            }
            // The descriptor's length is at 8 and its bytes from 12.
            int descriptorLength = *(int*)(descriptor + 8);
            Buffer.MemoryCopy(descriptor + 12, packet + 12, descriptorLength, descriptorLength);
            Buffer.MemoryCopy(data + offset, packet + 12 + descriptorLength, slice, slice);
            int written = WriteBufferToTarget((WriteTarget*)state, 0, packet, 12 + descriptorLength + slice);
            Interlocked.Increment(ref *(int*)(block + 16));
            Interlocked.Add(ref *(int*)(block + 20), written);
            offset += slice;
        }
        while (offset < length);
        ReleaseBlock(packet);
    }

    /// <summary>
    /// NACKs per second since the channel was created.
    /// </summary>
    internal static unsafe double GetChannelNackRate(ChannelState* state)
    {
        byte* block = (byte*)state;
        int seconds = Math.Max(1, (Environment.TickCount - *(int*)(block + 36)) / 1000);
        return *(int*)(block + 32) / (double)seconds;
    }

    /// <summary>
    /// The output rate of the last report window, in kbit/s.
    /// </summary>
    internal static unsafe double GetChannelOutRate(ChannelState* state)
    {
        return *(double*)((byte*)state + 40);
    }

    /// <summary>
    /// NACKs per packet sent.
    /// </summary>
    internal static unsafe double GetChannelNackRatio(ChannelState* state)
    {
        int packets = *(int*)((byte*)state + 16);
        return packets == 0 ? 0d : *(int*)((byte*)state + 32) / (double)packets;
    }

    internal static unsafe NativeDecoder* CreateDecoder(NativeDecoder* decoder, RTPClientInterface client)
    {
        byte* block = (byte*)decoder;
        for (int index = 0; index < 56; index++)
        {
            block[index] = 0;
        }
        SetClientTarget(AllocClientHandle((ClientHandle*)block), client);
        return decoder;
    }

    /// <summary>
    /// The decoder's destructor: frees its handle. The caller frees the block.
    /// </summary>
    internal static unsafe void DestroyDecoder(NativeDecoder* decoder)
    {
        FreeClientHandle((ClientHandle*)decoder);
    }

    internal static unsafe void PushDecoderPacket(NativeDecoder* decoder, SessionContext* packet)
    {
        *(SessionContext**)((byte*)decoder + 8) = packet;
        (*(int*)((byte*)decoder + 16))++;
    }

    internal static unsafe void SetDecoderRate(NativeDecoder* decoder, double rate)
    {
        *(double*)((byte*)decoder + 24) = rate;
    }
}
