using System;
using System.Collections.Generic;

namespace Evrilia.Core.Flash;

internal static class Ext4Grow
{
    /// <summary>
    /// Blocks per group. Only file systems whose blocks per group, fragments per group and first
    /// block count all equal this are grown.
    /// </summary>
    private const long Bpg = 32768;

    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        uint[] tab = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? (c >> 1) ^ 0x82f63b78u : c >> 1;
            tab[i] = c;
        }
        return tab;
    }

    private static uint Crc(uint c, byte[] b, int off, int len)
    {
        for (int i = 0; i < len; i++)
            c = Table[(int)((c ^ b[off + i]) & 0xFF)] ^ (c >> 8);
        return c;
    }

    /// <summary>
    /// Reads a little-endian value of size bytes. Put writes the same layout, dropping any bits
    /// above size bytes.
    /// </summary>
    private static long Get(byte[] b, int off, int size)
    {
        long v = 0;
        for (int i = size - 1; i >= 0; i--)
            v = (v << 8) | b[off + i];
        return v;
    }

    private static void Put(byte[] b, int off, int size, long v)
    {
        for (int i = 0; i < size; i++)
            b[off + i] = (byte)(v >> (8 * i));
    }

    /// <summary>
    /// Lists the groups that hold superblock backups under sparse_super: 0, 1 and the powers of 3,
    /// 5 and 7 below the group count. With 100 groups that is 0, 1, 3, 9, 27, 81, 5, 25, 7 and 49.
    /// The list is not sorted.
    /// </summary>
    private static List<long> Supers(long groups)
    {
        List<long> list = new() { 0, 1 };
        foreach (long b in new long[] { 3, 5, 7 })
            for (long g = b; g < groups; g *= b)
                list.Add(g);
        return list;
    }

    /// <summary>
    /// How many blocks group <paramref name="g"/> gives away for superblock and
    /// group-descriptor copies, bitmaps and its inode table.
    /// </summary>
    private static long Overhead(long g, long meta, long itb, List<long> supers, out long hs, out long gd)
    {
        hs = supers.Contains(g) ? 1 : 0;
        // Groups below meta*64 hold descriptor copies only where they hold a superblock. Past that
        // point, the meta_bg layout places a copy in the first, second and last group of each 64.
        if (g < meta * 64)
            gd = hs * meta;
        else
            gd = (g % 64 <= 1 || g % 64 == 63) ? 1 : 0;
        return hs + gd + 2 + itb;
    }

    private static void Add(List<CardLayout.Block> list, long cardBlock, byte[] from, int index)
    {
        byte[] b = new byte[4096];
        Array.Copy(from, index * 4096, b, 0, 4096);
        list.Add(new CardLayout.Block(cardBlock * 4096, b));
    }

    /// <summary>
    /// The blocks to write so that the ext4 file system at the start of the
    /// partition fills the partition: the group descriptors, the last group's
    /// block bitmap and every superblock copy. Empty when the file system is not
    /// one this can grow.
    /// </summary>
    public static List<CardLayout.Block> Blocks(byte[] head, long startSector, long sectors)
    {
        List<CardLayout.Block> list = new();
        // The file system must start on a 4 KiB boundary (8 sectors of 512 bytes), and the head
        // must cover its first two blocks.
        if (startSector % 8 != 0 || head.Length < 8 * 1024)
            return list;
        long card = startSector / 8;
        byte[] s = new byte[1024];
        Array.Copy(head, 1024, s, 0, 1024);

        long incompat = Get(s, 96, 4);
        long roCompat = Get(s, 100, 4);

        if (Get(s, 56, 2) != 0xef53 || Get(s, 24, 4) != 2 || Get(s, 20, 4) != 0)
            return list;
        if (Get(s, 32, 4) != Bpg || Get(s, 36, 4) != Bpg || Get(s, 4, 4) != Bpg || Get(s, 336, 4) != 0)
            return list;
        if ((Get(s, 92, 4) & 0x210) != 0)
            return list;                      // resize_inode, sparse_super2
        if ((incompat & 0x290) != 0x290 || (incompat & ~0x22d2) != 0)
            return list;                      // meta_bg, 64bit, flex_bg
        if ((roCompat & 0x401) != 0x401 || (roCompat & 0x210) != 0)
            return list;                      // sparse_super, metadata_csum
        if (Get(s, 254, 2) != 64 || Get(s, 206, 2) != 0 || Get(s, 58, 2) != 1)
            return list;                      // 64-byte descriptors, cleanly unmounted
        long meta = Get(s, 260, 4);
        if (meta > 1)
            return list;
        long inodesPerGroup = Get(s, 40, 4);
        long inodeSize = Get(s, 88, 2);
        if (inodesPerGroup <= 0 || inodesPerGroup >= 64 * 1024 || inodesPerGroup * inodeSize % 4096 != 0)
            return list;
        // Inode table blocks per group. For example, 8192 inodes of 256 bytes take 512 blocks.
        long itb = inodesPerGroup * inodeSize / 4096;
        // When the checksum seed feature is set, the stored seed is used; otherwise the seed is
        // the CRC32C of the file system UUID.
        uint seed = (incompat & 0x2000) != 0
            ? (uint)Get(s, 624, 4)
            : Crc(0xFFFFFFFFu, s, 0x68, 16);

        // A last group too short to hold its own overhead is left out.
        long partitionBlocks = sectors / 8;
        long groups = (partitionBlocks + Bpg - 1) / Bpg;
        if (groups <= 1)
            return list;
        List<long> supers = Supers(groups);
        long left = partitionBlocks - (groups - 1) * Bpg;
        // A last group with fewer than 50 free blocks beyond its overhead is dropped, and the
        // group before it becomes a full last group.
        if (left < Overhead(groups - 1, meta, itb, supers, out _, out _) + 50)
        {
            groups--;
            left = Bpg;
        }
        if (groups <= 1)
            return list;
        long blk = (groups - 1) * Bpg + left;
        long dblocks = (groups + 63) / 64;

        byte[] db = new byte[dblocks * 4096];
        // Only group 0's descriptor is copied from the image. Groups 1 and up are rebuilt from
        // scratch.
        Array.Copy(head, 4096, db, 0, 64);    // group 0, as mke2fs left it

        // Only the last group gets a written block bitmap; the others stay
        // uninitialised.
        byte[] lastBitmap = new byte[4096];
        long overheadTotal = 0, blocks = 0;
        for (long i = 1; i < groups; i++)
        {
            long over = Overhead(i, meta, itb, supers, out long hs, out long gdb);
            long bitmap = i * Bpg + gdb + hs;
            long fb, flags;
            uint cs = 0;
            if (i == groups - 1)
            {
                fb = left - over;
                // Flag 1 marks only the inode bitmap as uninitialised, since this group's block
                // bitmap is written out. Other groups use 3, which also leaves the block bitmap
                // uninitialised.
                flags = 1;
                for (int j = 0; j < 4096; j++)
                {
                    long bit = j * 8;
                    long v;
                    // Bits below over (metadata) and at or past left (beyond the end of the
                    // partition) are marked used. For example, with left = 1000 and over = 515,
                    // byte 64 covers blocks 512 to 519 and gets 0x07.
                    if (bit + 8 <= over || bit >= left)
                        v = 0xff;
                    else if (bit >= over && bit + 8 <= left)
                        v = 0;
                    else
                    {
                        v = 0;
                        if (bit + 8 > left)
                            v = 0xff & ~((1L << (int)(left - bit)) - 1);
                        if (bit < over)
                            v |= (1L << (int)(over - bit)) - 1;
                    }
                    lastBitmap[j] = (byte)v;
                }
                cs = Crc(seed, lastBitmap, 0, 4096);
            }
            else
            {
                fb = Bpg - over;
                flags = 3;
            }
            overheadTotal += over;
            blocks += fb;
            int gd = (int)(i * 64);
            Put(db, gd, 4, bitmap);
            Put(db, gd + 4, 4, bitmap + 1);
            Put(db, gd + 8, 4, bitmap + 2);
            Put(db, gd + 12, 2, fb);
            Put(db, gd + 14, 2, inodesPerGroup);
            Put(db, gd + 18, 2, flags);
            Put(db, gd + 24, 2, cs & 0xffff);
            Put(db, gd + 28, 2, inodesPerGroup);
            Put(db, gd + 56, 2, cs >> 16);
            byte[] number = new byte[4];
            Put(number, 0, 4, i);
            // The descriptor checksum covers the group number followed by the 64 descriptor bytes,
            // starting from the seed. It is written while its own field is still zero.
            Put(db, gd + 30, 2, Crc(Crc(seed, number, 0, 4), db, gd, 64) & 0xffff);
        }

        for (long d = 0; d < dblocks; d++)
        {
            if (d < meta)
            {
                foreach (long g2 in supers)
                    if (g2 < groups && g2 < meta * 64)
                        Add(list, card + g2 * Bpg + 1 + d, db, (int)d);
            }
            else
            {
                foreach (long gr in new long[] { d * 64, d * 64 + 1, d * 64 + 63 })
                    if (gr < groups)
                    {
                        Overhead(gr, meta, itb, supers, out long hs, out _);
                        Add(list, card + gr * Bpg + hs, db, (int)d);
                    }
            }
        }
        // The last group's block bitmap follows its superblock and descriptor copies.
        Overhead(groups - 1, meta, itb, supers, out long hs2, out long gdb2);
        Add(list, card + (groups - 1) * Bpg + hs2 + gdb2, lastBitmap, 0);

        byte[] nb = (byte[])s.Clone();
        // Example: 1000 reserved blocks in a 32768-block file system become 2000 when it grows to
        // 65536 blocks.
        Put(nb, 8, 4, Get(s, 8, 4) * blk / Bpg);  // reserved blocks, scaled to the new size
        Put(nb, 340, 4, 0);
        Put(nb, 4, 4, blk);
        Put(nb, 336, 4, 0);
        Put(nb, 0, 4, groups * inodesPerGroup);              // inodes
        Put(nb, 16, 4, Get(s, 16, 4) + (groups - 1) * inodesPerGroup);
        Put(nb, 12, 4, Get(s, 12, 4) + blocks);
        Put(nb, 344, 4, 0);

        if (Get(s, 584, 4) != 0)
            Put(nb, 584, 4, Get(s, 584, 4) + overheadTotal);

        // Every copy carries its own group number and checksum; the primary
        // superblock is written last.
        List<long> where = new(supers);
        where.RemoveAt(0);
        where.Add(0);
        foreach (long ng in where)
            if (ng < groups)
            {
                Put(nb, 90, 2, ng & 0xffff);
                // The checksum is recomputed for each copy, because the group number at offset 90
                // is different in each one.
                Put(nb, 1020, 4, Crc(0xFFFFFFFFu, nb, 0, 1020));
                byte[] sb = new byte[4096];
                if (ng == 0)
                {
                    // Block 0 keeps the boot area from the head, with the superblock placed at
                    // byte 1024.
                    Array.Copy(head, 0, sb, 0, 4096);
                    Array.Copy(nb, 0, sb, 1024, 1024);
                }
                else
                    Array.Copy(nb, 0, sb, 0, 1024);
                Add(list, card + ng * Bpg, sb, 0);
            }
        return list;
    }
}
