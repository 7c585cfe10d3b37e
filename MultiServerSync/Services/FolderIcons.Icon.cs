namespace MultiServerSync.Services;

public static partial class FolderIcons
{
    private const int IconSize = 32;

    /// <summary>
    /// Writes a 32×32 .ico in the given colour: a folder shape for the shortcut folders, else a
    /// round or square badge. One 32-bit frame, transparent around the shape.
    /// </summary>
    private static void WriteIcon(string path, byte r, byte g, byte b, bool folder, bool round)
    {
        const int pixelBytes = IconSize * IconSize * 4;
        const int maskBytes = IconSize * IconSize / 8;
        const int imageBytes = 40 + pixelBytes + maskBytes;

        using var writer = new BinaryWriter(File.Create(path));
        // ICONDIR: reserved, type 1 (icon), one image.
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)1);
        // ICONDIRENTRY: size, no palette, one plane, 32 bits, the image right after the 22 header bytes.
        writer.Write((byte)IconSize);
        writer.Write((byte)IconSize);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(imageBytes);
        writer.Write(6 + 16);
        // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
        writer.Write(40);
        writer.Write(IconSize);
        writer.Write(IconSize * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(pixelBytes + maskBytes);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        // Rows go bottom-up, each pixel as BGRA.
        for (var y = IconSize - 1; y >= 0; y--)
            for (var x = 0; x < IconSize; x++)
            {
                var inside = folder
                    ? (y >= 6 && y < 10 && x >= 2 && x < 14) || (y >= 10 && y < 28 && x >= 2 && x < 30)
                    : !round || Math.Pow(x - 15.5, 2) + Math.Pow(y - 15.5, 2) <= 15 * 15;
                writer.Write(inside ? new[] { b, g, r, (byte)255 } : new byte[4]);
            }
        // The AND mask stays clear: the alpha channel already says what is transparent.
        writer.Write(new byte[maskBytes]);
    }
}
