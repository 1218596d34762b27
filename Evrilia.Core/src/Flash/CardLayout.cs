using System.Buffers.Binary;

namespace Evrilia.Core.Flash;

/// <summary>
/// Builds a grown MBR and filesystem patches that are overlaid on image chunks as they are written.
/// </summary>
public static class CardLayout
{
    // Offset of the third MBR partition entry.
    private const int Partition3 = 0x1DE;

    /// <summary>
    /// A copy of the official image's MBR with partition 3 grown to cover a card of
    /// <paramref name="diskBytes"/>, in units the MBR can express.
    /// </summary>
    public static byte[] GrowPartition(ReadOnlySpan<byte> imageMbr, long diskBytes)
    {
        if (imageMbr.Length < 512 || imageMbr[510] != 0x55 || imageMbr[511] != 0xAA)
            throw new EvriliaException(EvriliaError.ImageBadLayout, "no MBR");

        // Only the first 512 bytes are copied, so the input span is never modified.
        var mbr = imageMbr[..512].ToArray();
        long start = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(Partition3 + 8));

        const long alignment = 2048;
        // Rounds the disk down to a 2048-sector boundary. Example: 8,000,000,000 bytes is
        // 15,625,000 sectors, rounded to 15,624,192; with start 1,048,576 the partition gets
        // 14,575,616 sectors.
        long sectors = diskBytes / 512 / alignment * alignment - start;
        // MBR sizes are 32 bit sector counts; a larger disk is out of scope.
        if (start + sectors > uint.MaxValue) sectors = uint.MaxValue - start;

        // Checked after the arithmetic so a start past the disk end, giving zero or negative
        // sectors, is rejected too.
        if (mbr[Partition3 + 4] != 0x83 || start <= 0 || sectors <= 0)
            throw new EvriliaException(EvriliaError.ImageBadLayout, "partition 3 is not a Linux partition");

        long imageSectors = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(Partition3 + 12));
        // A card smaller than the image's own partition cannot hold it.
        if (sectors < imageSectors)
            throw new EvriliaException(EvriliaError.ImageTooLarge, $"{diskBytes} bytes");

        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(Partition3 + 12), (uint)sectors);
        return mbr;
    }

    /// <summary>Where the data partition starts on the real card, as a byte offset.</summary>
    public static long DataStart(ReadOnlySpan<byte> mbr)
        => BinaryPrimitives.ReadUInt32LittleEndian(mbr[(Partition3 + 8)..]) * 512L;

    /// <summary>
    /// The blocks that grow the ext4 filesystem of partition 3 to the size the MBR gives it.
    /// </summary>
    public static IReadOnlyList<Block> GrowFilesystem(ReadOnlySpan<byte> mbr, byte[] head)
    {
        long start = BinaryPrimitives.ReadUInt32LittleEndian(mbr[(Partition3 + 8)..]);
        long sectors = BinaryPrimitives.ReadUInt32LittleEndian(mbr[(Partition3 + 12)..]);
        return Ext4Grow.Blocks(head, start, sectors);
    }

    /// <summary>
    /// Writes whatever of the MBR and <paramref name="blocks"/> falls inside one chunk of the card.
    /// </summary>
    public static void Overlay(Span<byte> chunk, long offset, byte[] mbr, IReadOnlyList<Block> blocks)
    {
        Apply(chunk, offset, 0, mbr);
        foreach (var (position, data) in blocks) Apply(chunk, offset, position, data);
    }

    private static void Apply(Span<byte> chunk, long chunkOffset, long at, byte[] data)
    {
        // Intersects the block's range with the chunk's range; blocks that straddle chunk edges
        // are written in pieces across calls.
        var start = Math.Max(chunkOffset, at);
        var end = Math.Min(chunkOffset + chunk.Length, at + data.LongLength);
        if (start >= end) return;
        // The int casts hold because the overlap is never longer than the chunk.
        data.AsSpan((int)(start - at), (int)(end - start)).CopyTo(chunk.Slice((int)(start - chunkOffset)));
    }

    /// <summary>Bytes to write at a byte offset from the start of the card.</summary>
    public sealed record Block(long Offset, byte[] Data);
}
