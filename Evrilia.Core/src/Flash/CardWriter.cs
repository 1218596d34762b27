/*
 * Checks, plans, writes and reads back a card image. Prepare first runs CheckImage, then takes a
 * patched partition table and a list of grow blocks from CardLayout and packs them into a
 * CardPlan. Write and Verify each take that plan with the same image stream, set the stream
 * position themselves, and walk the image in 4 MiB chunks while overlaying the patched table.
 * Write puts the blocks down after the image. Verify expects to read back the image, the table and
 * the blocks together.
 */
using System.Security.Cryptography;

namespace Evrilia.Core.Flash;

/// <summary>
/// Writing an image to a card, and reading the card back.
/// </summary>
public static class CardWriter
{
    /// <summary>
    /// 4 &lt;&lt; 20 = 4,194,304 bytes, the buffer size for both writing and reading back.
    /// </summary>
    private const int Chunk = 4 << 20;

    public static CardPlan Prepare(
        Stream image,
        long expectedSize,
        string expectedSha256,
        long diskBytes,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A wrong or oversized image fails here, before any layout is worked out.
        CheckImage(image, expectedSize, expectedSha256, diskBytes, progress, cancellationToken);

        var sector = new byte[512];
        image.Position = 0;
        // ReadExactly throws if the image is shorter than one 512-byte sector.
        image.ReadExactly(sector);
        var mbr = CardLayout.GrowPartition(sector, diskBytes);

        var superblock = new byte[8192];
        var start = CardLayout.DataStart(mbr);
        IReadOnlyList<CardLayout.Block> blocks = [];
        // The superblock is read only when all 8192 bytes lie inside the image; otherwise blocks
        // stays empty and nothing past the partition table is grown.
        if (start + superblock.Length <= image.Length) {
            image.Position = start;
            image.ReadExactly(superblock);
            blocks = CardLayout.GrowFilesystem(mbr, superblock);
        }
        // Each block must start on a 4096 boundary and end on the card: at offset 8192 on a
        // 10,000-byte card, 8192 + 4096 = 12,288 exceeds the card, so it is rejected.
        if (blocks.Any(b => b.Offset % 4096 != 0
                         || b.Offset + 4096 > diskBytes)) {
            throw new EvriliaException(EvriliaError.ImageBadLayout, "grow block outside the card");
        }

        return new CardPlan(image.Length, mbr, blocks);
    }

    public static void CheckImage(
        Stream image,
        long expectedSize,
        string expectedSha256,
        long diskBytes,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken cancellationToken)
    {
        // A size mismatch is reported as a checksum error, before any hashing starts.
        if (image.Length != expectedSize) {
            throw new EvriliaException(EvriliaError.ImageBadChecksum,
                $"{image.Length} bytes, expected {expectedSize}");
        }
        if (image.Length > diskBytes) {
            throw new EvriliaException(EvriliaError.ImageTooLarge, $"{image.Length} bytes on a {diskBytes}-byte card");
        }

        image.Position = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        long done = 0;
        int read;
        while ((read = image.Read(buffer)) > 0) {
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Report((done, image.Length));
        }
        // The digest is lowercase hex, and the comparison ignores case, so an uppercase expected
        // hash also matches.
        if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), expectedSha256,
                StringComparison.OrdinalIgnoreCase)) {
            throw new EvriliaException(EvriliaError.ImageBadChecksum, "SHA-256");
        }
    }

    /// <summary>
    /// Writes the image behind its patched partition table and then the filesystem's grow
    /// structures. Where the plan asks for it, the partition table goes down last, once the
    /// sectors it refers to are in place.
    /// </summary>
    public static void Write(
        CardPlan plan,
        Stream image,
        IBlockDevice device,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Chunk];
        // With the table going last, writing starts just past it: a 512-byte Mbr means the first
        // device write is at 512.
        long offset = plan.PartitionTableLast ? plan.Mbr.Length : 0;
        image.Position = offset;
        while (offset < plan.ImageBytes) {
            cancellationToken.ThrowIfCancellationRequested();
            int length = Fill(image, buffer, plan.ImageBytes - offset);
            // No blocks are passed here because they are written on their own after the image.
            CardLayout.Overlay(buffer.AsSpan(0, length), offset, plan.Mbr, []);
            int padded = Pad(buffer, length, device.SectorSize);
            device.Write(offset, buffer.AsSpan(0, padded));
            // The offset advances by the unpadded length, so progress counts image bytes rather
            // than padding.
            offset += length;
            progress?.Report((offset, plan.TotalBytes));
        }

        long done = plan.ImageBytes;
        // Blocks go down in list order, so a later block at the same offset overwrites an earlier
        // one.
        foreach (var block in plan.Blocks) {
            device.Write(block.Offset, block.Data);
            if (block.Offset >= plan.ImageBytes) {
                progress?.Report((done += 4096, plan.TotalBytes));
            }
        }
        if (plan.PartitionTableLast) {
            // This flush pushes everything the table refers to onto the device before the table
            // itself is written.
            device.Flush();
            device.Write(0, plan.Mbr);
            progress?.Report((plan.TotalBytes, plan.TotalBytes));
        }
        device.Flush();
    }

    /// <summary>
    /// Reads the card back and compares it with what should be there: the bytes the image
    /// covers, and beyond them the grow blocks.
    /// </summary>
    public static void Verify(
        CardPlan plan,
        Stream image,
        IBlockDevice device,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Chunk];
        var readback = new byte[Chunk];

        long offset = 0;
        image.Position = 0;
        while (offset < plan.ImageBytes) {
            cancellationToken.ThrowIfCancellationRequested();
            int length = Fill(image, buffer, plan.ImageBytes - offset);
            // Unlike Write, the blocks are overlaid here, so the expected bytes include any block
            // that falls inside the image.
            CardLayout.Overlay(buffer.AsSpan(0, length), offset, plan.Mbr, plan.Blocks);
            int padded = Pad(buffer, length, device.SectorSize);
            device.Read(offset, readback.AsSpan(0, padded));
            if (!readback.AsSpan(0, padded).SequenceEqual(buffer.AsSpan(0, padded))) {
                throw new EvriliaException(EvriliaError.DiskVerifyFailed, $"bytes {offset} to {offset + padded} differ");
            }
            offset += length;
            progress?.Report((offset, plan.TotalBytes));
        }

        long done = plan.ImageBytes;
        var wanted = new byte[4096];
        // Blocks inside the image were already compared in the chunk loop.
        foreach (var block in plan.Blocks.Where(b => b.Offset >= plan.ImageBytes)) {
            device.Read(block.Offset, wanted);
            // With duplicate offsets, the device holds the last one written, which is the last one
            // in the list.
            if (!wanted.AsSpan().SequenceEqual(LastWrite(plan, block.Offset))) {
                throw new EvriliaException(EvriliaError.DiskVerifyFailed, $"block at {block.Offset} differs");
            }
            progress?.Report((done += 4096, plan.TotalBytes));
        }
    }

    private static byte[] LastWrite(CardPlan plan, long offset) =>
        plan.Blocks.Last(b => b.Offset == offset).Data;

    private static int Fill(Stream image, byte[] buffer, long remaining)
    {
        // The cast cannot overflow because the result is at most buffer.Length.
        int length = (int)Math.Min(buffer.Length, remaining);
        image.ReadExactly(buffer, 0, length);
        return length;
    }

    /// <summary>
    /// A device only takes whole sectors, so the tail is padded with zeroes up to the next one.
    /// </summary>
    private static int Pad(byte[] buffer, int length, int sectorSize)
    {
        // Rounds up to whole sectors: with 1000 bytes and 512-byte sectors this gives 1024, and
        // bytes 1000 to 1023 are zeroed.
        int padded = (length + sectorSize - 1) / sectorSize * sectorSize;
        if (padded > length) {
            Array.Clear(buffer, length, padded - length);
        }
        return padded;
    }
}
