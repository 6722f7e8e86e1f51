namespace AppSharingClasses
{
    public partial class RTPClientInterface
    {
        /// <summary>
        /// Ends both worker loops and waits for their threads, then deletes the native decoder and
        /// channel state; their destructors free the GCHandles they hold.
        /// </summary>
        private unsafe void Destroy()
        {
            // The loops exit on running after their current sleep.
            running = false;
            processThread?.Join();
            decodeThread?.Join();
            // The decoder exists only once Start has run.
            if (decoder != null)
            {
                Module1.DestroyDecoder(decoder);
                Module1.ReleaseBlock(decoder);
            }
            if (channel != null)
            {
                Module1.DestroyChannelState(channel);
                Module1.ReleaseBlock(channel);
            }
        }
    }
}
