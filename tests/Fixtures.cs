/*
 * Test fixtures that build inputs on disk and in memory: per-test temp folders, .gzl packages
 * written as zip archives with a manifest and a CHECKSUMS list of SHA-256 hashes, a sector-checked
 * in-memory block device, and a progress sink that reports on the caller's thread.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Evrilia.Core.Flash;
using Evrilia.Core.Packages;

namespace Evrilia.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evrilia-").FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Builds .gzl packages as a publisher would.</summary>
public static class Gzl
{
    /// <summary>The smallest PE header PortableExecutable accepts, for <paramref name="machine"/>.</summary>
    public static byte[] Program(ushort machine = WindowsTarget.MachineAmd64)
    {
        // 0x3C holds the offset of the PE signature (0x40); the COFF header follows it, with
        // Machine at 0x44 and Characteristics at 0x56, where 0x0002 marks an executable image.
        var pe = new byte[0x80];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z';
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(0x44), machine);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(0x56), 0x0002);
        return pe;
    }

    public static string Manifest(string id, string version = "1.0.0", string target = "x86_64-pc-windows-msvc", string name = "Star Runner") =>
        $$"""{"id":"{{id}}","name":"{{name}}","version":"{{version}}","kind":"app","target":"{{target}}","entry":"bin/game.exe","theme_color":"#2A3C8C","description":"A game about {{id}}"}""";

    /// <summary>Writes a package whose CHECKSUMS lists every file, unless <paramref name="checksums"/> replaces it.</summary>
    public static string Write(string path, string manifest, Dictionary<string, byte[]>? files = null, string? checksums = null)
    {
        // Adds manifest.json to the caller's dictionary, so that entry must be in place before the
        // checksums are computed and becomes part of them.
        files ??= new() { ["bin/game.exe"] = Program() };
        files["manifest.json"] = Encoding.UTF8.GetBytes(manifest);
        // Each line is the lowercase hex hash, two spaces and the entry name; CHECKSUMS itself is
        // not listed.
        checksums ??= string.Concat(files.Select(f => $"{Convert.ToHexStringLower(SHA256.HashData(f.Value))}  {f.Key}\n"));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        // CHECKSUMS is written as the last zip entry, after the listed files.
        foreach (var (name, data) in files.Append(new("CHECKSUMS", Encoding.UTF8.GetBytes(checksums))))
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(data);
        }
        return path;
    }
}

/// <summary>A card in memory, taking whole sectors as a raw disk does.</summary>
public sealed class MemoryCard(long length, int sectorSize = 512) : IBlockDevice
{
    public byte[] Bytes { get; } = new byte[length];
    public long Length => Bytes.LongLength;
    public int SectorSize => sectorSize;

    public void Read(long offset, Span<byte> data) => Bytes.AsSpan(Check(offset, data.Length), data.Length).CopyTo(data);

    public void Write(long offset, ReadOnlySpan<byte> data) => data.CopyTo(Bytes.AsSpan(Check(offset, data.Length)));

    public void Flush() { }

    public void Dispose() { }

    /// <summary>
    /// Offset and count must be whole sectors inside the card: with 512-byte sectors, offset 1024
    /// and count 512 pass, while offset 100 throws.
    /// </summary>
    int Check(long offset, int count) =>
        offset % SectorSize == 0 && count % SectorSize == 0 && offset + count <= Length
            ? checked((int)offset)
            : throw new ArgumentOutOfRangeException(nameof(offset));
}

/// <summary>Reports at once, where Progress would post to the thread pool.</summary>
public sealed class Inline<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
