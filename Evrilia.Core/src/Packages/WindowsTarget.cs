using System.Runtime.InteropServices;

namespace Evrilia.Core.Packages;

/// <summary>
/// The Windows a package can be for, and which of those this is.
/// </summary>
/// <param name="architecture">architecture for which this target is</param>
public sealed class WindowsTarget(Architecture architecture)
{
	/// <summary>
	/// What this machine is: the running process may be x64 on an ARM Windows, and then
	/// the machine's architectures are what matter, because that is what an app must be
	/// for.
	/// </summary>
	public static WindowsTarget Current { get; } = new(RuntimeInformation.OSArchitecture);

	/// <summary>The environments an app can be built for.</summary>
	static readonly string[] Environments = ["msvc", "gnullvm", "gnu"];

	/// <summary>The architecture of the operating system this target is for.</summary>
	public Architecture Architecture { get; } = architecture;

	/// <summary>The architectures this machine runs apps for, best first.</summary>
	public IReadOnlyList<string> Architectures { get; } = architecture switch
	{
		Architecture.X64 => ["x86_64"],
		Architecture.Arm64 => ["aarch64", "x86_64"], // ARM runs x64 through emulation, but at a price
		_ => [],
	};

	/// <summary>The triple this machine runs a native app for, or "unsupported".</summary>
	public string Preferred => Architectures.Count > 0 ? Architectures[0] + "-pc-windows-msvc" : "unsupported";

	/// <summary>Every triple this machine will take, preferred first, for a search order.</summary>
	public IEnumerable<string> Triples
		=> Architectures.SelectMany(arch => Environments.Select(env => arch + "-pc-windows-" + env));

	/// <returns>
	/// The PE machine value an app for <paramref name="target"/> is built for, or
	/// <see langword="null"/> if this machine does not run apps for that target.
	/// </returns>
	public ushort? Machine(string target)
	{
		// A triple like "x86_64-pc-windows-msvc" splits into exactly four parts.
		var parts = target.Split('-');
		if (parts.Length != 4 || parts[1] != "pc" || parts[2] != "windows" || !Environments.Contains(parts[3]))
			return default;
		// An architecture this machine cannot run gives null even when the triple is well formed.
		if (!Architectures.Contains(parts[0]))
			return default;
		return parts[0] switch
		{
			"x86_64" => MachineAmd64,
			"aarch64" => MachineArm64,
			_ => default(ushort?),
		};
	}
	/// <summary>Whether this machine runs apps built for <paramref name="target"/>.</summary>
	public bool Runs(string target) => Machine(target) is not null;

	/// <summary>
	/// The PE machine values for x64 and ARM64 images.
	/// </summary>
	public const ushort MachineAmd64 = 0x8664;
	public const ushort MachineArm64 = 0xAA64;
}
