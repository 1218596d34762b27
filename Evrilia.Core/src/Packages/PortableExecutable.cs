using System.Buffers.Binary;

namespace Evrilia.Core.Packages;

/// <summary>
/// Which machine a Windows executable is built for, read from its headers. A package
/// entry has to be an executable at all and for this computer: an app that is for ARM
/// handed to an x64 Windows fails to start with nothing said about why, after a launch
/// that looked like it worked.
/// </summary>
public static class PortableExecutable
{
	/// <returns>The machine field of the PE header, or <see langword="null"/> if <paramref name="head"/> does not hold a valid one.</returns>
	public static ushort? Machine(ReadOnlySpan<byte> head)
	{
		// "MZ", and the offset of "PE\0\0" at 60.
		if (head.Length < 0x40 || head[0] != 0x4D || head[1] != 0x5A)
			return null;
		// e_lfanew, the offset of the PE signature, at 0x3C of the DOS header.
		var at = BinaryPrimitives.ReadInt32LittleEndian(head[60..]);
		// The signature plus the 20-byte file header must lie inside the span read: 4 + 20 = 24
		// bytes.
		if (at < 0x40 || at > head.Length - 24)
			return null;
		if (BinaryPrimitives.ReadUInt32LittleEndian(head[at..]) != 0x00004550u) // "PE\0\0"
			return null;
		// Not a DLL, which runs nothing of its own.
		var characteristics = BinaryPrimitives.ReadUInt16LittleEndian(head[(at + 22)..]);
		// 0x0002 is the executable-image flag and 0x2000 the DLL flag.
		if ((characteristics & 0x0002) == 0 || (characteristics & 0x2000) != 0)
			return null;
		// The machine field directly follows the four-byte signature.
		return BinaryPrimitives.ReadUInt16LittleEndian(head[(at + 4)..]);
	}
}
