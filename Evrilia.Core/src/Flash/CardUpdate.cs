/*
 * Checks that an OS image can update a card in place and builds the plan for it. Prepare reads
 * both MBRs and checks each with CheckLayout. It requires matching boot and root partitions and
 * the same data start, and confirms that both data partitions carry the expected ext4 filesystem.
 * It also refuses a card whose FAT boot partition holds setup.ini or authorized_keys. The returned
 * plan covers only image bytes before the data partition, and its MBR carries the card's own data
 * entry.
 */
using System.Buffers.Binary;

namespace Evrilia.Core.Flash;

public static class CardUpdate
{
    private const int SectorSize = 512;
    private const int Alignment = 0x100000;
    private const int BootEntry = 0x1BE;
    private const int RootEntry = 0x1CE;
    private const int DataEntry = 0x1DE;
    private static ReadOnlySpan<byte> ProfilesUuid =>
        [
            0xCE, 0xF5, 0x8F, 0x4F, 0xA7, 0xA3, 0x40, 0xAC,
            0x9C, 0xB3, 0xBD, 0x8D, 0x89, 0xAA, 0xB6, 0x5F
        ];

    public static CardPlan Prepare(Stream image, IBlockDevice card)
    {
        if (card.SectorSize != SectorSize) throw Incompatible("logical sector size is not 512 bytes");
        var mbr = new byte[SectorSize];
        var current = new byte[SectorSize];

        image.Position = 0;
        image.ReadExactly(mbr);
        card.Read(0, current);
        long imageData = CheckLayout(mbr, image.Length);
        long cardData = CheckLayout(current, card.Length);
        // The card's data partition may be larger than the image's but not smaller; boot and root
        // must match in type byte, start and sector count.
        if (imageData != cardData ||
            Sectors(current, DataEntry) < Sectors(mbr, DataEntry) ||
            !SamePartition(mbr, current, BootEntry) || !SamePartition(mbr, current, RootEntry))
            throw Incompatible("the image and card partitions differ");

        var superblock = new byte[2 * SectorSize];
        // The ext4 superblock sits 1024 bytes into the partition, and these 1024 bytes cover the
        // magic at 56 and the UUID at 104.
        image.Position = imageData + 2 * SectorSize;
        image.ReadExactly(superblock);
        CheckDataFilesystem(superblock);

        card.Read(cardData + 2 * SectorSize, superblock);
        CheckDataFilesystem(superblock);

        CheckBootFiles(card, Start(current, BootEntry), Sectors(current, BootEntry) * (long)SectorSize);
        // Copying the card's 16-byte data entry over the image's makes the MBR to be written keep
        // the card's data partition size instead of the image's.
        current.AsSpan(DataEntry, 16).CopyTo(mbr.AsSpan(DataEntry));
        return new CardPlan(cardData, mbr, [])
        {
            PartitionTableLast = true
        };
    }

    private static long CheckLayout(ReadOnlySpan<byte> mbr, long length)
    {
        // Bytes 450, 466 and 482 are the type bytes of the first three entries, FAT16 LBA (0x0E)
        // then two Linux (0x83), and the fourth entry must be all zero.
        if (mbr[510] != 0x55 || mbr[511] != 0xAA ||
            U32(mbr, 440) != 0x3633_5030 || mbr[450] != 0x0e || mbr[466] != 0x83 || mbr[482] != 0x83 ||
            mbr.Slice(494, 16).ContainsAnyExcept((byte)0))
            throw Incompatible("the card or image lacks the R36S partition layout");

        // Sector 0 holds the MBR, so the first partition starts at sector 1 at the earliest, and
        // each later one must start at or after the end of the previous one.
        long next = 1;
        foreach (var entry in new[] { BootEntry, RootEntry, DataEntry })
        {
            long start = Start(mbr, entry) / SectorSize, count = Sectors(mbr, entry);
            if (start < next || count == 0 || start + count > length / SectorSize)
                throw Incompatible("a partition overlaps or extends past the disk");
            next = start + count;
        }
        long data = Start(mbr, DataEntry);
        // The data start here is a byte offset of at least 2 MiB and a multiple of 1 MiB; for
        // example, sector 4096 gives 2097152 bytes.
        if (data < 2L * Alignment || data % Alignment != 0 || Sectors(mbr, DataEntry) < 4)
            throw Incompatible("invalid data partition");
        return data;
    }

    private static bool SamePartition(ReadOnlySpan<byte> image, ReadOnlySpan<byte> card, int entry)
        => image[entry + 4] == card[entry + 4] && image.Slice(entry + 8, 8).SequenceEqual(card.Slice(entry + 8, 8));

    private static long Start(ReadOnlySpan<byte> mbr, int entry) => U32(mbr, entry + 8) * (long)SectorSize;
    private static long Sectors(ReadOnlySpan<byte> mbr, int entry) => U32(mbr, entry + 12);
    private static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);

    private static void CheckDataFilesystem(ReadOnlySpan<byte> superblock)
    {
        if (U16(superblock, 56) != 0xEF53 || // magic
            !superblock.Slice(104, 16).SequenceEqual(ProfilesUuid)) // Evrilia OS
            throw Incompatible("the data partition is not a Evrilia OS local profiles filesystem");
    }

    // Refuses a boot partition whose root directory holds setup.ini or authorized_keys.
    private static void CheckBootFiles(IBlockDevice card, long offset, long length)
    {
        Span<byte> sector = stackalloc byte[SectorSize];
        card.Read(offset, sector);
        ushort rootSize = U16(sector, 17), reserved = U16(sector, 14), fats = sector[16], fatSize = U16(sector, 22);
        // The fixed root directory follows the reserved sectors and all FATs. With 4 reserved
        // sectors and 2 FATs of 256 sectors it starts at (4 + 512) * 512 = 264192 bytes, and 512
        // root entries take 16384 bytes.
        long root = (reserved + (long)fats * fatSize) * SectorSize;
        int rootBytes = (rootSize * 32 + SectorSize - 1) / SectorSize * SectorSize;
        if (U16(sector, 11) != SectorSize || reserved == 0 || fats == 0 || fatSize == 0 || rootSize == 0 || root + rootBytes > length)
            throw Incompatible("cannot inspect the FAT16 boot partition");

        string longName = "";
        ReadOnlySpan<int> longParts = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        Span<char> part = stackalloc char[13];
        for (int position = 0; position < rootBytes; position += SectorSize)
        {
            card.Read(offset + root + position, sector);
            for (int at = 0; at < SectorSize; at += 32)
            {
                var entry = sector.Slice(at, 32);
                if (entry[0] == 0) return;
                if (entry[0] != 0xE5 && entry[11] == 0x0F) // long file name entry
                {
                    // Bit 0x40 flags the entry with the name's last part, which comes first on
                    // disk, so it starts a new name and later parts are prepended.
                    if ((entry[0] & 0x40) != 0) longName = "";
                    int count = 0;
                    // Each long name entry holds up to 13 UTF-16 units at these offsets, and a
                    // zero or 0xFFFF unit ends the name early.
                    foreach (var index in longParts)
                    {
                        ushort unit = U16(entry, index);
                        if (unit == 0 || unit == 0xFFFF) break;
                        part[count++] = (char)unit;
                    }
                    if (longName.Length < 260) longName = new string(part[..count]) + longName;
                    continue;
                }
                // A live short entry matches by its padded 8.3 name or by the long name gathered
                // just before it, while deleted entries (0xE5) never match.
                if (entry[0] != 0xE5 && (entry[..11].SequenceEqual("SETUP   INI"u8) || string.Equals(longName, "authorized_keys", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(longName, "setup.ini", StringComparison.OrdinalIgnoreCase)))
                    throw new EvriliaException(EvriliaError.CardUpdateBootFiles, "the boot partition contains setup.ini or authorized_keys");
                longName = "";
            }
        }
    }

    private static EvriliaException Incompatible(string detail)
        => new(EvriliaError.CardUpdateIncompatible, detail);
}

public sealed record CardPlan(long ImageBytes, byte[] Mbr, IReadOnlyList<CardLayout.Block> Blocks)
{
    /// <summary>Whether the partition table is written after the rest of the plan.</summary>
    public bool PartitionTableLast { get; init; }

    /// <summary>
    /// Counts 4096 bytes for each block at or past ImageBytes, while blocks inside the image range
    /// add nothing; Prepare's plan has no blocks, so its total equals the data start.
    /// </summary>
    public long TotalBytes => ImageBytes + Blocks.Count(b => b.Offset >= ImageBytes) * 4096L;
}
