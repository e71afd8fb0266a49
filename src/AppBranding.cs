namespace RenviRex;

/// <summary>
/// The brand art is not in this repository: CreateIcon gives a plain placeholder square in the
/// accent colour. The caller disposes the icon.
/// </summary>
internal static class AppBranding
{
    internal static Icon CreateIcon()
    {
        const int size = 32, pixels = size * size * 4, mask = size * size / 8;
        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // ICO header and its one directory entry, then a 32-bit bitmap with an empty AND mask.
        writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
        writer.Write((byte)size); writer.Write((byte)size); writer.Write((short)0);
        writer.Write((short)1); writer.Write((short)32); writer.Write(40 + pixels + mask); writer.Write(22);
        writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
        writer.Write(0); writer.Write(pixels + mask); writer.Write(new byte[16]);
        for (int i = 0; i < size * size; i++) writer.Write(AppTheme.Accent.ToArgb());
        writer.Write(new byte[mask]);
        stream.Position = 0;
        return new Icon(stream);
    }
}
