namespace Evrilia.Core.Flash;

/// <summary>A disk read and written in whole sectors.</summary>
public interface IBlockDevice : IDisposable
{
    long Length { get; }
    int SectorSize { get; }
    void Read(long offset, Span<byte> data);
    void Write(long offset, ReadOnlySpan<byte> data);
    void Flush();
}
