/*
 * Wraps a native encoder that is reached through Module1 calls and built in the constructor from a
 * 64-byte allocation, this wrapper and the capture. A background thread encodes a frame, then
 * sleeps for the native frame interval, over and over. The first RequestKeyFrame starts that
 * thread and records the start tick that GetElapsedSeconds measures from. Bitrate, frame-rate and
 * quality setters forward to the native encoder, and the first two also report analytics.
 * NotifyClients and SendFrameToClients pass frame-rate changes and frames to every RTP client in
 * the list given to the constructor.
 */
using System.Diagnostics;
using System;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using AppSharingClasses;

public class VideoEncoder
{
    private unsafe NativeEncoder* nativeEncoder;
    private bool threadStarted;
    private unsafe byte* m_rawBuffer;
    private int width, m_startTick;

    public static event EventHandler KeyFrameRequestReceived;
    private static EventHandler keyFrameRequested;

    protected static void OnKeyFrameRequested(object sender, EventArgs e)
    {
        EventHandler handler = keyFrameRequested;
        if (handler != null) handler(sender, e);
    }
    protected static void OnKeyFrameRequestReceived(object sender, EventArgs e)
    {
        EventHandler handler = KeyFrameRequestReceived;
        if (handler != null) handler(sender, e);
    }
    private unsafe void EncoderThreadMain()
    {
        Console.WriteLine("EncoderThreadMain begin");
        // The loop runs while the first byte of the native encoder struct is nonzero, so the
        // thread exits only after native code clears it. The sleep is in milliseconds.
        while (*(byte*)nativeEncoder != 0)
        {
            Module1.EncodeFrame(nativeEncoder);
            Thread.Sleep((int)Module1.GetFrameInterval(nativeEncoder));
        }
        Console.WriteLine("Exiting VideoEncoderInterface::EncoderThreadMain");
    }
    private List<RTPClientInterface> rtpClientList;

    public delegate void FrameHandler(object sender, int mSec);

    public unsafe void Stop()
    {
        Module1.StopEncoder(nativeEncoder);
        // Joining a thread that was never started throws ThreadStateException, so the wait is
        // skipped if no key frame was ever requested.
        if (thread.ThreadState != System.Threading.ThreadState.Unstarted)
        {
            if (!thread.Join(500))  // wait for it
                thread.Abort();     // if it can't, kill it
        }
    }

    private Thread thread;

    /// <summary>
    /// Feeds the given RTP clients with frames encoded from the capture's bitmap. The thread is
    /// created here and started by the first RequestKeyFrame.
    /// </summary>
    public unsafe VideoEncoder(List<RTPClientInterface> clients, WindowCapture capture)
    {
        rtpClientList = clients;
        NativeEncoder* memory = (NativeEncoder*)Module1.AllocateMemory(64u);
        nativeEncoder = Module1.CreateEncoder(memory, this, capture);
        thread = new Thread(EncoderThreadMain);
    }

    public unsafe void RequestKeyFrame()
    {
        Console.WriteLine("VideoEncoderInterface:: received key frame request");
        Module1.RequestEncoderKeyFrame(nativeEncoder);

        EventHandler handler = KeyFrameRequestReceived;
        if (handler != null) handler(this, new EventArgs());

        // Only the first request starts the thread, because starting a Thread twice throws. Until
        // then m_startTick is 0, so elapsed time counts from system start-up.
        if (!threadStarted)
        {
            threadStarted = true;
            thread.Start();
            m_startTick = Environment.TickCount;
        }
    }

    public unsafe void ForceKeyFrame(bool throughputCritical)
    {
        Console.WriteLine("VideoEncoderInterface:: forcing key frame");

        // Unlike RequestKeyFrame, this raises no KeyFrameRequestReceived event and never starts
        // the encoding thread.
        if (throughputCritical)
            AnalyticsReporter.Instance.Report(AnalyticsEventArgs.KeyFrameForced);

        Module1.RequestEncoderKeyFrame(nativeEncoder);
    }

    public unsafe int GetFrameCount()
    {
        return Module1.GetEncodedFrameCount(nativeEncoder);
    }

    public unsafe void SetBitrate(double bitrate)
    {
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.BitrateSet);
        Module1.SetEncoderBitrate(nativeEncoder, bitrate);
    }
    public unsafe void SetFrameRate(double frameRate)
    {
        AnalyticsReporter.Instance.Report(AnalyticsEventArgs.FrameRateSet);
        Module1.SetEncoderFrameRate(nativeEncoder, frameRate);
    }
    public unsafe void SetQuality(int quality)
    {
        Module1.SetEncoderQuality(nativeEncoder, quality, 0);
    }
    public void NotifyClients(int hz)
    {
        foreach (RTPClientInterface client in rtpClientList)
            client.NotifyFrameRateChanged(hz);
    }

    public unsafe void SendFrameToClients(FrameData* frame, ChannelHeader* header, FrameMetadata* metadata)
    {
        foreach (RTPClientInterface client in rtpClientList)
            client.SubmitFrame(frame, header, metadata);
    }

    public double GetElapsedSeconds()
    {
        // The int difference is cast before dividing, so fractions survive: a start of 10000 and a
        // tick count of 12500 give 2.5 seconds.
        return (double)(Environment.TickCount - m_startTick) / 1000; //in seconds
    }

    public unsafe void SetEnabled(bool enabled)
    {
        Module1.SetEncoderEnabled(nativeEncoder, enabled);
    }
}
