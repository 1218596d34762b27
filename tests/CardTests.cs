using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using Evrilia.Core;
using Evrilia.Core.Flash;

namespace Evrilia.Tests;

public sealed class CardTests : IDisposable
{
    const int MiB = 1 << 20;
    const string ProfilesUuid = "cef58f4f-a7a3-40ac-9cb3-bd8d89aab65f";
    readonly TempFolder temp = new();

    public void Dispose() => temp.Dispose();

    static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>An R36S partition table: boot (FAT16), root and data (Linux), in MiB.</summary>
    static void Partitions(Span<byte> mbr, params (byte Type, long Start, long Size)[] partitions)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[440..], 0x3633_5030);
        for (var i = 0; i < partitions.Length; i++)
        {
            var entry = mbr[(0x1BE + 16 * i)..];
            entry[4] = partitions[i].Type;
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)(partitions[i].Start * MiB / 512));
            BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)(partitions[i].Size * MiB / 512));
        }
        mbr[510] = 0x55;
        mbr[511] = 0xAA;
    }

    /// <summary>A 1 MiB head, then a 128 MiB ext4 file system that Ext4Grow can grow, made by mke2fs.</summary>
    byte[] Image()
    {
        var fs = temp["fs.img"];
        using (var mke2fs = Process.Start(new ProcessStartInfo(File.Exists("/usr/sbin/mke2fs") ? "/usr/sbin/mke2fs" : "mke2fs",
            ["-q", "-F", "-t", "ext4", "-b", "4096", "-O", "^resize_inode,meta_bg", "-U", ProfilesUuid, fs, "32768"]))!)
        {
            mke2fs.WaitForExit();
            Assert.Equal(0, mke2fs.ExitCode);
        }
        var image = new byte[MiB + 128 * MiB];
        Partitions(image, (0x0e, 0, 0), (0x83, 0, 0), (0x83, 1, 128));
        File.ReadAllBytes(fs).CopyTo(image, MiB);
        return image;
    }

    [Fact]
    public void EraseAndWriteGrowsTheDataPartitionOverTheCard()
    {
        var image = Image();
        var card = new MemoryCard(MiB + 300L * MiB);
        using var stream = new MemoryStream(image);

        var plan = CardWriter.Prepare(stream, image.Length, Sha256(image), card.Length);
        var writes = new List<long>();
        CardWriter.Write(plan, stream, card, new Inline<(long Done, long Total)>(p => writes.Add(p.Done)));
        CardWriter.Verify(plan, stream, card);

        Assert.Equal(plan.TotalBytes, writes[^1]);
        Assert.Contains(plan.Blocks, b => b.Offset >= image.Length);
        Assert.Equal((uint)(300 * MiB / 512), BinaryPrimitives.ReadUInt32LittleEndian(card.Bytes.AsSpan(0x1DE + 12)));

        // The grown file system is whole: e2fsck finds nothing to mend.
        File.WriteAllBytes(temp["grown.img"], card.Bytes[MiB..]);
        using var fsck = Process.Start(new ProcessStartInfo(File.Exists("/usr/sbin/e2fsck") ? "/usr/sbin/e2fsck" : "e2fsck", ["-fn", temp["grown.img"]])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var report = fsck.StandardOutput.ReadToEnd() + fsck.StandardError.ReadToEnd();
        fsck.WaitForExit();
        Assert.True(fsck.ExitCode == 0, report);
        Assert.Contains("/76800 blocks", report);
    }

    [Fact]
    public void WritingIsRefusedForAWrongImageOrCardAndVerifyCatchesAChangedCard()
    {
        var image = new byte[4 * MiB];
        Partitions(image, (0x0e, 0, 0), (0x83, 0, 0), (0x83, 1, 3));
        using var stream = new MemoryStream(image);
        EvriliaError Refused(Action action) => Assert.Throws<EvriliaException>(action).Error;

        Assert.Equal(EvriliaError.ImageBadChecksum, Refused(() => CardWriter.Prepare(stream, image.Length, new string('0', 64), 8 * MiB)));
        Assert.Equal(EvriliaError.ImageTooLarge, Refused(() => CardWriter.Prepare(stream, image.Length, Sha256(image), 2 * MiB)));

        var card = new MemoryCard(8 * MiB);
        var plan = CardWriter.Prepare(stream, image.Length, Sha256(image), card.Length);
        CardWriter.Write(plan, stream, card);
        card.Bytes[2 * MiB] ^= 1;
        Assert.Equal(EvriliaError.DiskVerifyFailed, Refused(() => CardWriter.Verify(plan, stream, card)));
    }

    /// <summary>An R36S card or image: boot at 1 MiB, root at 2 MiB, data at 4 MiB with the profiles file system.</summary>
    static byte[] R36S(long length, long dataSize, long rootStart = 2, string? bootFile = null)
    {
        var disk = new byte[length];
        Partitions(disk, (0x0e, 1, 1), (0x83, rootStart, 1), (0x83, 4, dataSize));
        var superblock = disk.AsSpan(4 * MiB + 1024);
        BinaryPrimitives.WriteUInt16LittleEndian(superblock[56..], 0xEF53);
        Guid.Parse(ProfilesUuid).TryWriteBytes(superblock[104..], bigEndian: true, out _);
        // FAT16 boot sector: 512-byte sectors, 1 reserved, 2 FATs of 1 sector, 512 root entries.
        var boot = disk.AsSpan(MiB);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], 512);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 1);
        boot[16] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[17..], 512);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[22..], 1);
        if (bootFile != null) System.Text.Encoding.ASCII.GetBytes(bootFile).CopyTo(boot[(3 * 512)..]);
        return disk;
    }

    [Fact]
    public void UpdateKeepsTheCardsDataPartition()
    {
        var image = R36S(5 * MiB, 1);
        image.AsSpan(MiB, 3 * MiB)[600] = 7;
        var card = new MemoryCard(12 * MiB);
        R36S(12 * MiB, 8).CopyTo(card.Bytes, 0);
        card.Bytes[6 * MiB] = 42;
        using var stream = new MemoryStream(image);

        var plan = CardUpdate.Prepare(stream, card);
        CardWriter.Write(plan, stream, card);
        CardWriter.Verify(plan, stream, card);

        Assert.Equal((uint)(8 * MiB / 512), BinaryPrimitives.ReadUInt32LittleEndian(card.Bytes.AsSpan(0x1DE + 12)));
        Assert.Equal(7, card.Bytes[MiB + 600]);
        Assert.Equal(42, card.Bytes[6 * MiB]);
    }

    [Fact]
    public void UpdateIsRefusedForBootFilesOrOtherPartitions()
    {
        using var stream = new MemoryStream(R36S(5 * MiB, 1));
        EvriliaError Refused(byte[] card)
        {
            var device = new MemoryCard(card.Length);
            card.CopyTo(device.Bytes, 0);
            return Assert.Throws<EvriliaException>(() => CardUpdate.Prepare(stream, device)).Error;
        }

        Assert.Equal(EvriliaError.CardUpdateBootFiles, Refused(R36S(12 * MiB, 8, bootFile: "SETUP   INI")));
        Assert.Equal(EvriliaError.CardUpdateIncompatible, Refused(R36S(12 * MiB, 8, rootStart: 3)));
    }
}
