/*
 * Draws a 32×32 RGBA cursor into a caller's buffer. The first 4096 bytes are cleared to
 * transparent, then every pixel on a ring or a centred cross is set to the given colour.
 */
using System;

namespace MMO.ClientCore;

/// <summary>
/// A native-pixel MMO-style selection cursor: a soft ring with a centred hit point.
/// The opaque geometry fits wholly inside the square normalised hot-spot area.
/// </summary>
public static class InteractionCursorRgba32
{
    public const int Size = 32;
    public const int BytesPerPixel = 4;
    public const int ByteCount = Size * Size * BytesPerPixel;

    public static void Fill(Span<byte> destination, byte red, byte green, byte blue, byte alpha)
    {
        if (destination.Length < ByteCount)
        {
            throw new ArgumentException($"Cursor buffer requires {ByteCount} bytes.", nameof(destination));
        }

        // Only the first ByteCount bytes are touched; any extra space in a larger buffer is left
        // as it is.
        destination[..ByteCount].Clear();
        const int centre = Size / 2;
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var dx = x - centre;
                var dy = y - centre;
                var squaredDistance = dx * dx + dy * dy;
                // The ring is made of the pixels whose squared distance from (16, 16) is 92 to
                // 138, roughly 9.6 to 11.7 pixels out. The two 5-pixel-wide bars each span 8 to 26
                // and overlap around the centre.
                var ring = squaredDistance is >= 92 and <= 138;
                var vertical = x is >= 14 and <= 18 && y is >= 8 and <= 26;
                var horizontal = y is >= 14 and <= 18 && x is >= 8 and <= 26;
                if (!ring && !vertical && !horizontal)
                {
                    continue;
                }

                var offset = (y * Size + x) * BytesPerPixel;
                destination[offset] = red;
                destination[offset + 1] = green;
                destination[offset + 2] = blue;
                destination[offset + 3] = alpha;
            }
        }
    }
}
