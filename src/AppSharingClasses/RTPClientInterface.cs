/*
 * Wraps a native RTP channel and decoder for one session. The constructor builds the channel state
 * in a block from Module1.AllocateMemory, and Start creates the decoder and launches a processing
 * thread, plus a decoding thread when decoding was requested. Both threads loop on the shared
 * running flag, calling into the channel and sleeping for whatever interval it returns, so Stop
 * ends them after their current sleep. The Notify methods raise the four status events only while
 * running. RequestKeyFrame sends a decoder-feedback control message over the session and blocks
 * repeats for two seconds with a one-shot timer.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using static Module1;

namespace AppSharingClasses
{
    public partial class RTPClientInterface : IDisposable
    {
        /// <summary>
        /// One signature serves all four status events; the value travels inside
        /// PropertyBagEventArgs.
        /// </summary>
        public delegate void StatusHandler(object sender, PropertyBagEventArgs e);

        private StatusHandler statusChangedHandler;

        private StatusHandler bitrateChangedHandler;

        private StatusHandler statisticsHandler;

        private StatusHandler frameRateChangedHandler;

        /// <summary>
        /// Within this class it is only stored and handed back through rtpDelegate.
        /// </summary>
        private FBProtocol.IFBConnectionRTPDelegate connectionDelegate;

        /// <summary>
        /// Fixed at construction. It is passed to CreateChannelState and decides whether Start
        /// launches the decode thread.
        /// </summary>
        private bool decodeEnabled;

        /// <summary>
        /// Stays null if the allocation in the constructor returned null; every channel call passes
        /// it as is.
        /// </summary>
        private unsafe ChannelState* channel;

        private SessionClient session;

        /// <summary>
        /// True from a sent key-frame request until the timer callback clears it. It is read and
        /// written both through keyFrameRequestSent and directly by ResetKeyFrameRequest.
        /// </summary>
        private bool keyFrameRequestPending;

        private Thread processThread;

        private Thread decodeThread;

        /// <summary>
        /// Null until Start runs; PushPacket and SetRate pass it without a check.
        /// </summary>
        private unsafe NativeDecoder* decoder;

        /// <summary>
        /// Set by Start and cleared by Stop. It gates both loops, the level and depth setters,
        /// SubmitFrame and every Notify method.
        /// </summary>
        private bool running;

        /// <summary>
        /// Holding the timer in a field keeps the latest one reachable until it fires; each sent
        /// request replaces it.
        /// </summary>
        private Timer keyFrameTimer;

        public FBProtocol.IFBConnectionRTPDelegate rtpDelegate
        {
            get
            {
                return connectionDelegate;
            }
            set
            {
                connectionDelegate = value;
            }
        }

        private bool keyFrameRequestSent
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return keyFrameRequestPending;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                keyFrameRequestPending = value;
            }
        }

        /// <summary>
        /// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
        /// calls cannot lose a handler in the Combine/Remove read-modify-write.
        /// </summary>
        public event StatusHandler StatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                statusChangedHandler = (StatusHandler)Delegate.Combine(statusChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                statusChangedHandler = (StatusHandler)Delegate.Remove(statusChangedHandler, value);
            }
        }

        public event StatusHandler BitrateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                bitrateChangedHandler = (StatusHandler)Delegate.Combine(bitrateChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                bitrateChangedHandler = (StatusHandler)Delegate.Remove(bitrateChangedHandler, value);
            }
        }

        public event StatusHandler StatisticsUpdated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                statisticsHandler = (StatusHandler)Delegate.Combine(statisticsHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                statisticsHandler = (StatusHandler)Delegate.Remove(statisticsHandler, value);
            }
        }

        public event StatusHandler FrameRateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                frameRateChangedHandler = (StatusHandler)Delegate.Combine(frameRateChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                frameRateChangedHandler = (StatusHandler)Delegate.Remove(frameRateChangedHandler, value);
            }
        }

        public unsafe RTPClientInterface(SessionClient session, [MarshalAs(UnmanagedType.U1)] bool decode)
        {
            this.session = session;
            decodeEnabled = decode;
            // Reserves a 200-byte block and constructs the channel state inside it; a null
            // allocation leaves channel null instead of throwing.
            ChannelState* memory = (ChannelState*)Module1.AllocateMemory(200u);
            try
            {
                channel = memory != null ? Module1.CreateChannelState(memory, this.session, this, decodeEnabled) : null;
            }
            catch
            {
                // If construction throws, the block is handed back so it is not leaked, and the
                // original exception is rethrown unchanged.
                Module1.ReleaseBlock(memory);
                throw;
            }
        }

        /// <summary>
        /// Timer callback; the state argument is ignored. Clearing the flag lets the next
        /// RequestKeyFrame send again.
        /// </summary>
        public void ResetKeyFrameRequest(object state)
        {
            keyFrameRequestPending = false;
        }

        public unsafe void Start()
        {
            // running must be true before the threads start; otherwise a loop could read false on
            // its first check and exit at once.
            running = true;
            Module1.StartChannel(channel);
            // The decoder is created on every Start in a 56-byte block, with the same
            // release-and-rethrow pattern the constructor uses.
            NativeDecoder* memory = (NativeDecoder*)Module1.AllocateMemory(56u);
            try
            {
                decoder = memory != null ? Module1.CreateDecoder(memory, this) : null;
            }
            catch
            {
                Module1.ReleaseBlock(memory);
                throw;
            }
            // Threads created this way are foreground threads, so they keep the process alive
            // until Stop lets their loops end.
            processThread = new Thread(ProcessLoop);
            processThread.Start();
            if (decodeEnabled)
            {
                decodeThread = new Thread(DecodeLoop);
                decodeThread.Start();
            }
        }

        public unsafe void Stop()
        {
            // Stop does not wait for the threads; each one exits after finishing its current call
            // and sleep.
            running = false;
            Module1.ResetPendingFlag(channel);
        }

        public unsafe void ProcessLoop()
        {
            while (running)
            {
                // ProcessChannel's return value is the pause in milliseconds. For example, a
                // return of 10 waits about 10 ms before running is checked again. A return of 0
                // only yields the time slice.
                Thread.Sleep(Module1.ProcessChannel(channel));
            }
            Console.WriteLine("RTP Process thread exiting");
        }

        public unsafe void DecodeLoop()
        {
            while (running)
            {
                // Same pattern as ProcessLoop, but it drives DecodeChannel and exists only when
                // decodeEnabled is set.
                Thread.Sleep(Module1.DecodeChannel(channel));
            }
            Console.WriteLine("RTP Decode thread exiting");
        }

        public unsafe void SetProcessingLevel(int level)
        {
            // Level changes made while not running are dropped, not queued.
            if (running)
            {
                Module1.SetChannelProcessingLevel(channel, level);
            }
        }

        public unsafe void SetDecodingLevel(int level)
        {
            if (running)
            {
                Module1.SetChannelDecodingLevel(channel, level);
            }
        }

        public unsafe void PushPacket(SessionContext* packet)
        {
            // There is no running check here; before the first Start, decoder is still null.
            Module1.PushDecoderPacket(decoder, packet);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool RequestKeyFrame([MarshalAs(UnmanagedType.U1)] bool report)
        {
            // Rate limit example: a call at 0 ms sends and returns true, a call at 500 ms returns
            // false, and a call after the 2000 ms timer fires sends again.
            if (!keyFrameRequestSent)
            {
                // The flag is set before the message goes out, so the timer window covers the send
                // itself.
                keyFrameRequestSent = true;
                FBProtocol.ControlMessage controlMessage = new FBProtocol.ControlMessage();
                controlMessage.SetMessageType(MessageTypeId.DecoderFeedback);
                controlMessage.SetPayload(new FBProtocol.DecoderFeedbackMessage());
                controlMessage.GetDecoderFeedback().SetRequestType(1);
                Console.WriteLine("Sending Keyframe Request");
                session.SendMessage(controlMessage);
                if (report)
                {
                    // The analytics event is reported only when the caller asks for it; the
                    // request is sent either way.
                    AnalyticsReporter.Instance.Report(AnalyticsEventArgs.KeyFrameRequested);
                }
                // Due after 2000 ms with period -1, so the callback runs once rather than
                // repeatedly.
                keyFrameTimer = new Timer(ResetKeyFrameRequest, null, 2000, -1);
                return true;
            }
            return false;
        }

        public unsafe void SetRate(double rate)
        {
            Module1.SetDecoderRate(decoder, rate);
        }

        public unsafe void SubmitFrame(FrameData* frame, ChannelHeader* header, FrameMetadata* metadata)
        {
            if (running)
            {
                // Frames submitted while not running are discarded.
                Module1.SubmitChannelFrame(channel, frame, header, metadata);
            }
        }

        public unsafe void SetBufferDepth(int depth)
        {
            if (running)
            {
                Module1.SetChannelBufferDepth(channel, depth);
            }
        }

        public void NotifyBitrateChanged(int bitrate)
        {
            if (running)
            {
                // Copying the handler to a local means an unsubscribe on another thread cannot
                // null it between the check and the call.
                StatusHandler handler = bitrateChangedHandler;
                // The int goes in the third constructor argument, and the double slot is left at
                // 0.
                PropertyBagEventArgs args = new PropertyBagEventArgs(null, null, bitrate, 0d);
                handler?.Invoke(this, args);
            }
        }

        public void NotifyStatusChanged(int status)
        {
            if (running)
            {
                StatusHandler handler = statusChangedHandler;
                PropertyBagEventArgs args = new PropertyBagEventArgs(null, null, status, 0d);
                handler?.Invoke(this, args);
            }
        }

        public unsafe void NotifyStatistics(int fractionLoss, int rtt, double nackRatio, double outRate)
        {
            // The table, including the nackRate read from the channel, is built even when not
            // running; only raising the event is gated. The five keys are distinct, so
            // Hashtable.Add does not throw.
            Hashtable hashtable = new Hashtable();
            hashtable.Add("fractionLoss", fractionLoss);
            hashtable.Add("nackRatio", nackRatio);
            hashtable.Add("rtt", rtt);
            hashtable.Add("outRate", outRate);
            hashtable.Add("nackRate", Module1.GetChannelNackRate(channel));
            if (running)
            {
                StatusHandler handler = statisticsHandler;
                PropertyBagEventArgs args = new PropertyBagEventArgs(hashtable);
                handler?.Invoke(this, args);
            }
        }

        public void NotifyFrameRateChanged(int frameRate)
        {
            if (running)
            {
                StatusHandler handler = frameRateChangedHandler;
                PropertyBagEventArgs args = new PropertyBagEventArgs(null, null, frameRate, 0d);
                handler?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Unlike most setters, this one is not gated by running. The three values are forwarded in
        /// the same order.
        /// </summary>
        public unsafe void Configure(int first, int second, int third)
        {
            Module1.SetChannelBounds(channel, first, second, third);
        }

        [SpecialName]
        protected void OnStatusChanged(object sender, PropertyBagEventArgs e)
        {
            // The On helpers raise their event whatever the running state, unlike the Notify
            // methods.
            StatusHandler handler = statusChangedHandler;
            handler?.Invoke(sender, e);
        }

        [SpecialName]
        protected void OnBitrateChanged(object sender, PropertyBagEventArgs e)
        {
            StatusHandler handler = bitrateChangedHandler;
            handler?.Invoke(sender, e);
        }

        [SpecialName]
        protected void OnStatisticsUpdated(object sender, PropertyBagEventArgs e)
        {
            StatusHandler handler = statisticsHandler;
            handler?.Invoke(sender, e);
        }

        [SpecialName]
        protected void OnFrameRateChanged(object sender, PropertyBagEventArgs e)
        {
            StatusHandler handler = frameRateChangedHandler;
            handler?.Invoke(sender, e);
        }

        protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Only the disposing path does work, by calling Destroy; a false argument releases
                // nothing.
                Destroy();
            }
        }

        public void Dispose()
        {
            ReleaseResources(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
