using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

public partial class CursorListener
{
    /// <summary>
    /// The thread body: while running, reads the current cursor and, when it is another one than
    /// lastCursor, hands its converted image to the sink. The mask goes to the start of buffer, the
    /// colour pixels (up to 64 x 64) 2048 bytes in.
    /// </summary>
    private unsafe void PollCursor()
    {
        // ICONINFO (hotspot at 4 and 8, mask bitmap at 16, colour bitmap at 24) and BITMAP
        // (bmWidth at 4, bmHeight at 8, bmWidthBytes at 12).
        byte* iconInfo = stackalloc byte[32];
        byte* bitmapInfo = stackalloc byte[32];
        while (running)
        {
            currentCursor = DisplayMetrics.GetCurrentCursor();
            if (currentCursor != lastCursor)
            {
                lastCursor = currentCursor;
                Module1.GetIconInfo(currentCursor, iconInfo);
                void* maskBitmap = *(void**)(iconInfo + 16);
                void* colorBitmap = *(void**)(iconInfo + 24);
                Module1.GetObject(maskBitmap, 32, bitmapInfo);
                int width = *(int*)(bitmapInfo + 4);
                int height = *(int*)(bitmapInfo + 8);
                int pitch = *(int*)(bitmapInfo + 12);
                Module1.GetBitmapBits(maskBitmap, pitch * height, buffer);
                Module1.DeleteObject(maskBitmap);
                byte* color = null;
                if (colorBitmap != null)
                {
                    color = buffer + 2048;
                    Module1.GetBitmapBits(colorBitmap, width * height * 4, color);
                    Module1.DeleteObject(colorBitmap);
                }
                // A monochrome cursor's mask holds both planes, so it is twice the cursor's height.
                cursorSize = new Size(width, color == null ? height / 2 : height);
                hotspot = new Point(*(int*)(iconInfo + 4), *(int*)(iconInfo + 8));
                ConvertCursorBits(buffer, color, width, height, pitch, color != null);

                byte[] mask = new byte[(width + 7) / 8 * height];
                Marshal.Copy((IntPtr)buffer, mask, 0, mask.Length);
                byte[] pixels = null;
                if (color != null)
                {
                    pixels = new byte[width * height * 4];
                    Marshal.Copy((IntPtr)color, pixels, 0, pixels.Length);
                }
                ICursorSink target = sink;
                if (target != null)
                    target.CursorChanged(mask, pixels, (Size)cursorSize, (Point)hotspot);
            }
            Thread.Sleep(20);
        }
    }
}
