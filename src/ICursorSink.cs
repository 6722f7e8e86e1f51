using System.Windows;

/// <summary>
/// Takes the cursor images that CursorListener reads, on the listener's thread.
/// </summary>
public interface ICursorSink
{
    /// <summary>
    /// The screen shows a new cursor. mask holds rows of (width + 7) / 8 bytes: for a monochrome
    /// cursor (color null) the AND plane then the XOR plane, for a colour cursor the AND plane;
    /// color holds a colour cursor's width x height 4-byte pixels, alpha taken from the AND plane.
    /// </summary>
    void CursorChanged(byte[] mask, byte[] color, Size size, Point hotspot);
}
