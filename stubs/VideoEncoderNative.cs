// Stand-in for the product's native video encoder, the C++ object behind VideoEncoder. It packs the
// capture bitmap losslessly as runs of equal pixels (of the pixels themselves for a key frame, of
// the pixels XORed with the previous frame's otherwise) and hands each frame to the VideoEncoder.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // NativeEncoder, 64 bytes:
    //   0    byte run flag (EncoderThreadMain loops while it is non-zero)
    //   1    byte the next frame is a key frame
    //   2    byte enabled
    //   4    int GCHandle of the VideoEncoder frames go to
    //   8    int GCHandle of the WindowCapture whose bitmap is encoded
    //   12   int frames encoded
    //   16   double frame rate, 24 double bitrate, 32 double quality, 40 int quality mode
    //   48   uint* previous frame's pixels, 56 int their count
    // A frame (FrameData) is an int byte count at 0, then int width, int height and the runs, each
    // an int length and a uint value. Its ChannelHeader carries the frame number (short at 24) and
    // the key-frame flag (byte 26). Its FrameMetadata is cleared by ClearSessionState.

    /// <summary>
    /// Frames per second until SetFrameRate changes it.
    /// </summary>
    private const double EncoderFrameRate = 15.0;

    internal static unsafe NativeEncoder* CreateEncoder(NativeEncoder* encoder, VideoEncoder owner, WindowCapture source)
    {
        byte* block = (byte*)encoder;
        for (int index = 0; index < 64; index++)
        {
            block[index] = 0;
        }
        block[0] = 1;
        block[2] = 1;
        *(int*)(block + 4) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(owner)).ToPointer();
        *(int*)(block + 8) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(source)).ToPointer();
        *(double*)(block + 16) = EncoderFrameRate;
        return encoder;
    }

    /// <summary>
    /// Encodes the source's current bitmap into one frame and hands it to the VideoEncoder's
    /// SendFrameToClients. A size change forces a key frame.
    /// </summary>
    internal static unsafe void EncodeFrame(NativeEncoder* encoder)
    {
        byte* block = (byte*)encoder;
        WindowCapture source = (WindowCapture)GCHandle.FromIntPtr(new IntPtr(*(int*)(block + 8))).Target;
        byte* bitmap = (byte*)source.BitmapHandle;
        if (bitmap == null)
        {
            return;
        }
        int width = *(int*)bitmap;
        int height = *(int*)(bitmap + 4);
        int count = width * height;
        uint* pixels = (uint*)(bitmap + 8);
        uint* previous = *(uint**)(block + 48);
        if (*(int*)(block + 56) != count)
        {
            ReleaseBlock(previous);
            previous = (uint*)AllocateMemory((uint)count * 4u);
            *(uint**)(block + 48) = previous;
            *(int*)(block + 56) = count;
            block[1] = 1;
        }
        bool key = block[1] != 0;
        block[1] = 0;
        uint* reference = key ? null : previous;
        int length = 8 + 8 * PackRuns(pixels, reference, count, null);
        byte* frame = (byte*)AllocateMemory((uint)(4 + length));
        *(int*)frame = length;
        *(int*)(frame + 4) = width;
        *(int*)(frame + 8) = height;
        PackRuns(pixels, reference, count, (int*)(frame + 12));
        Buffer.MemoryCopy(pixels, previous, count * 4L, count * 4L);
        int frameNumber = *(int*)(block + 12);
        *(int*)(block + 12) = frameNumber + 1;
        byte* header = (byte*)AllocateMemory(40);
        for (int index = 0; index < 40; index++)
        {
            header[index] = 0;
        }
        *(short*)(header + 24) = (short)frameNumber;
        header[26] = (byte)(key ? 1 : 0);
        FrameMetadata* metadata = ClearSessionState((FrameMetadata*)AllocateMemory(20));
        VideoEncoder owner = (VideoEncoder)GCHandle.FromIntPtr(new IntPtr(*(int*)(block + 4))).Target;
        owner.SendFrameToClients((FrameData*)frame, (ChannelHeader*)header, metadata);
        ReleaseBlock(metadata);
        ReleaseBlock(header);
        ReleaseBlock(frame);
    }

    /// <summary>
    /// Counts the runs of equal values over the pixels (XORed with reference unless it is null) and
    /// writes them to output as (length, value) pairs unless output is null.
    /// </summary>
    private static unsafe int PackRuns(uint* pixels, uint* reference, int count, int* output)
    {
        int runs = 0;
        int index = 0;
        while (index < count)
        {
            uint value = reference == null ? pixels[index] : pixels[index] ^ reference[index];
            int end = index + 1;
            while (end < count && (reference == null ? pixels[end] : pixels[end] ^ reference[end]) == value)
            {
                end++;
            }
            if (output != null)
            {
                output[2 * runs] = end - index;
                output[2 * runs + 1] = (int)value;
            }
            runs++;
            index = end;
        }
        return runs;
    }

    /// <summary>
    /// The frame interval in milliseconds.
    /// </summary>
    internal static unsafe double GetFrameInterval(NativeEncoder* encoder)
    {
        return 1000.0 / *(double*)((byte*)encoder + 16);
    }

    internal static unsafe void RequestEncoderKeyFrame(NativeEncoder* encoder)
    {
        *((byte*)encoder + 1) = 1;
    }

    internal static unsafe void StopEncoder(NativeEncoder* encoder)
    {
        *(byte*)encoder = 0;
    }

    internal static unsafe int GetEncodedFrameCount(NativeEncoder* encoder)
    {
        return *(int*)((byte*)encoder + 12);
    }

    internal static unsafe void SetEncoderBitrate(NativeEncoder* encoder, double bitrate)
    {
        *(double*)((byte*)encoder + 24) = bitrate;
    }

    internal static unsafe void SetEncoderFrameRate(NativeEncoder* encoder, double frameRate)
    {
        *(double*)((byte*)encoder + 16) = frameRate;
    }

    internal static unsafe void SetEncoderQuality(NativeEncoder* encoder, double quality, int mode)
    {
        *(double*)((byte*)encoder + 32) = quality;
        *(int*)((byte*)encoder + 40) = mode;
    }

    internal static unsafe void SetEncoderEnabled(NativeEncoder* encoder, bool enabled)
    {
        *((byte*)encoder + 2) = (byte)(enabled ? 1 : 0);
    }
}
