/*
 * Watches the mouse cursor on a background thread and hands each new cursor's image to an
 * ICursorSink. The constructor prepares the buffer, records the current cursor and starts
 * PollCursor. Every 20 ms PollCursor compares the current cursor with lastCursor; on a change it
 * reads the mask and colour bitmaps into buffer, rewrites them in place with ConvertCursorBits,
 * and gives the sink managed copies with the size and hotspot. Dispose calls Stop, which clears
 * the sink and running and waits for the thread.
 */
using System;
using System.Threading;
using System.Windows;

    public unsafe partial class CursorListener : IDisposable
    {
        /// <summary>
        /// Holds a boxed Size that PollCursor writes and unboxes for the sink. For a cursor without
        /// colour, the height is half the mask bitmap's height.
        /// </summary>
        private ValueType cursorSize;

        private ICursorSink sink;
        private unsafe byte* buffer;
        private Thread thread;
        /// <summary>
        /// Starts null, so the first poll reports the cursor shown at start unless GetCurrentCursor
        /// returns null.
        /// </summary>
        private unsafe NativeCursorInfo* lastCursor;
        private ValueType hotspot;

        private bool running;
        private unsafe NativeCursorInfo* iBeamCursor;
        private unsafe NativeCursorInfo* currentCursor;

        public unsafe CursorListener(ICursorSink a_sink)
        {
            // The 18432 bytes match the layout PollCursor uses: 2048 for the mask plus 64 x 64 x 4
            // = 16384 for the colour pixels.
            buffer = (byte*)Module1.c(18432u);
            
            this.cursorSize = new Size();

            this.hotspot = new Point();
            
            

            this.sink = a_sink;
            this.thread = new Thread(new ThreadStart(this.PollCursor));
            // running must be true before Start, or the loop would exit on its first check.
            this.running = true;
            this.iBeamCursor = Module1.LoadCursor(0, 32513);
            this.currentCursor = DisplayMetrics.GetCurrentCursor();
            this.thread.Start();
        }

        /// <summary>
        /// The sink is cleared first, so a poll that reads it afterwards makes no callback. The
        /// loop sees running false after its current 20 ms sleep.
        /// </summary>
        private void Stop()
        {
            Console.WriteLine("CursorListener Stop Called");
            sink = null;
            this.running = false;
            // Waits up to 750 ms for the worker thread to stop on its own before aborting it.
            if (!this.thread.Join(750))
            {
                this.thread.Abort();
            }
        }
        

        /// <summary>
        /// Rewrites mask, and color when present, in place. height is the mask bitmap's full
        /// height, not the cursor's.
        /// </summary>
        private unsafe void ConvertCursorBits(byte* mask, byte* color, int width, int height, int pitch, bool a_isMonocolor)
        {
            // Each mask row is packed to whole bytes: width 32 gives 4 bytes per row, width 20
            // gives 3.
            int bytesPerRow = (width + 7) / 8;

            byte* sourceRow = mask;
            byte* targetRow = mask;
            // Inverts every mask byte and packs the rows from pitch to bytesPerRow. For example,
            // width 20 with pitch 4 moves row 1 from offset 4 to offset 3.
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < bytesPerRow; column++)
                {
                    targetRow[column] = (byte)~sourceRow[column];
                }
                sourceRow += pitch;
                targetRow += bytesPerRow;
            }

            // Without colour, the mask holds one plane in its top half and another below it, so
            // each half is height / 2 rows.
            if (color == null)
            {
                height = height / 2;
                byte* andRow = mask;
                byte* xorRow = mask + bytesPerRow * height;
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < bytesPerRow; column++)
                    {
                        byte andBits = andRow[column];
                        byte xorBits = xorRow[column];
                        // Per bit pair: where both inverted bits are 0, both become 1. The pairs
                        // (1,0), (0,1) and (1,1) stay as they are.
                        byte neither = (byte)~(xorBits | andBits);
                        andRow[column] = (byte)(andBits | neither);
                        xorRow[column] = (byte)(neither | xorBits);
                    }
                    andRow += bytesPerRow;
                    xorRow += bytesPerRow;
                }
            }
            else
            {
                // Each colour row is 4 bytes per pixel; width 32 gives 128.
                int stride = width << 2;
                while ((stride & 3) != 0)
                {
                    stride++;
                }

                int andOffset = 0;
                int xorOffset = bytesPerRow * height;
                byte* colorRow = color;
                for (int row = 0; row < height; row++)
                {
                    // bit walks from 0x80 down to 0x01 and wraps every 8 pixels. Pixel x reads
                    // mask byte x >> 3, so x = 10 uses byte 1 and bit 0x20.
                    byte bit = 0x80;
                    byte* pixel = colorRow;
                    for (int x = 0; x < width; x++)
                    {
                        int byteIndex = x >> 3;
                        for (int channel = 0; channel < 4; channel++)
                        {
                            // With a_isMonocolor true, as PollCursor passes whenever a colour
                            // bitmap exists, the three colour bytes stay. The fourth byte becomes
                            // 0xff where the first plane's bit is set, else 0. With false, colour
                            // bytes are inverted where the second plane's bit is set, and the
                            // fourth byte is 0xff where the two planes differ.
                            if (channel < 3)
                            {
                                if (a_isMonocolor == false)
                                {
                                    int invert = (mask[byteIndex + xorOffset] & bit) != 0 ? 0xff : 0;
                                    *pixel = (byte)(*pixel ^ invert);
                                }
                            }
                            else if (a_isMonocolor == true)
                            {
                                *pixel = (byte)((mask[byteIndex + andOffset] & bit) != 0 ? 0xff : 0);
                            }
                            else
                            {
                                *pixel = (byte)(((mask[andOffset + byteIndex] ^ mask[xorOffset + byteIndex]) & bit) != 0 ? 0xff : 0);
                            }
                            pixel++;
                        }

                        bit = (byte)(bit >> 1);
                        if (bit == 0)
                        {
                            bit = 0x80;
                        }
                    }
                    // The colour row advances by stride and both mask offsets by one packed row,
                    // keeping the three in step.
                    colorRow += stride;
                    xorOffset += bytesPerRow;
                    andOffset += bytesPerRow;
                }
            }
        }

        private ICursorSink Sink
        {
            get
            {
                return sink;
            }

            set
            {
                sink = value;
            }
        }
        
        /// <summary>
        /// Calls Stop only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
