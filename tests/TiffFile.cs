using System.Text;

namespace ImageServer.Tests;

/// <summary>
/// Writes a TIFF file byte by byte: pages of tags, each page's strips first, then its IFD and the
/// values that don't fit in an entry. StripOffsets and StripByteCounts are added from the strips.
/// </summary>
public static class TiffFile
{
    /// <summary>A tag: its TIFF type, the size of one element and the value, little-endian</summary>
    public record Entry(ushort id, ushort type, int size, int count, byte[] le);
    /// <summary>A page: its tags and its strips, each with the size of one element (8 or 16 bits)</summary>
    public record Ifd(Entry[] tags, params (int size, byte[] le)[] strips);

    public static Entry Short(ushort id, params ushort[] v) => new(id, 3, 2, v.Length, [.. v.SelectMany(BitConverter.GetBytes)]);
    public static Entry Long(ushort id, params uint[] v) => new(id, 4, 4, v.Length, [.. v.SelectMany(BitConverter.GetBytes)]);
    public static Entry Rational(ushort id, uint n, uint d) => new(id, 5, 4, 1, [.. BitConverter.GetBytes(n), .. BitConverter.GetBytes(d)]);
    public static Entry Double(ushort id, double v) => new(id, 12, 8, 1, BitConverter.GetBytes(v));
    public static Entry Ascii(ushort id, string v) => new(id, 2, 1, v.Length + 1, [.. Encoding.ASCII.GetBytes(v), 0]);
    public static Entry Undefined(ushort id, byte[] v) => new(id, 7, 1, v.Length, v);

    /// <summary>
    /// An uncompressed page of w x h pixels of 8 or 16 bits; samples per pixel = samples / (w * h)
    /// </summary>
    public static Ifd Uncompressed(int w, int h, int bits, ushort[] samples, params Entry[] extra)
    {
        var spp = samples.Length / (w * h);
        return new([Long(256, (uint)w), Long(257, (uint)h), Short(258, [.. Enumerable.Repeat((ushort)bits, spp)]),
            Short(262, (ushort)(spp == 3 ? 2 : 1)), Short(277, (ushort)spp), .. extra],
            (bits / 8, bits == 8 ? [.. samples.Select(s => (byte)s)] : [.. samples.SelectMany(BitConverter.GetBytes)]));
    }

    public static byte[] Bytes(bool motorola, params Ifd[] pages)
    {
        byte[] order(int size, byte[] le) => motorola ? [.. le.Chunk(size).SelectMany(e => e.Reverse())] : le;
        byte[] u16(int v) => order(2, BitConverter.GetBytes((ushort)v));
        byte[] u32(int v) => order(4, BitConverter.GetBytes(v));
        var f = new List<byte>(motorola ? "MM\0*"u8.ToArray() : "II*\0"u8.ToArray());
        var link = f.Count;
        f.AddRange(u32(0));
        foreach (var page in pages)
        {
            var offsets = new List<uint>();
            foreach (var (size, le) in page.strips)
            {
                offsets.Add((uint)f.Count);
                f.AddRange(order(size, le));
                if (f.Count % 2 == 1)
                    f.Add(0);
            }
            var tags = page.tags.Append(Long(273, [.. offsets])).Append(Long(279, [.. page.strips.Select(s => (uint)s.le.Length)])).OrderBy(t => t.id).ToArray();
            u32(f.Count).CopyTo(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(f)[link..]);
            var outside = new List<byte>();
            var at = f.Count + 6 + 12 * tags.Length;
            f.AddRange(u16(tags.Length));
            foreach (var t in tags)
            {
                var v = order(t.size, t.le);
                f.AddRange([.. u16(t.id), .. u16(t.type), .. u32(t.count)]);
                f.AddRange(v.Length <= 4 ? [.. v, .. new byte[4 - v.Length]] : u32(at + outside.Count));
                if (v.Length > 4)
                    outside.AddRange(v.Length % 2 == 0 ? v : [.. v, 0]);
            }
            link = f.Count;
            f.AddRange([.. u32(0), .. outside]);
        }
        return [.. f];
    }
}
