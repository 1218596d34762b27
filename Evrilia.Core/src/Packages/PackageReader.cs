using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Evrilia.Core.Packages;

/// <summary>
/// Unpacking a package. The reason this is one operation and not validate-then-extract
/// is that a .giz arrives from the network, and a file that passed a check cannot be
/// changed under it: every byte that is written is hashed from the same stream that is
/// read.
/// </summary>
public static class PackageReader
{
	/// <summary>
	/// The largest package that is accepted: a .giz this big is a mistake, or an attempt
	/// at a full disk, and either way there is no app in it that someone meant to install.
	/// </summary>
	public const long MaxPackageBytes = 1024L * 1024 * 1024;

	/// <summary>
	/// The most the files may come to, however small the package is: a zip can say one
	/// byte of the whole thing and be a terabyte when it is unpacked. 4096 MiB.
	/// </summary>
	public const long MaxUnpackedBytes = 4096L * 1024 * 1024;

	/// <summary>
	/// The most entries, which a 1 GiB archive cannot reach honestly; what it is here is
	/// the end of a memory bomb of empty names.
	/// </summary>
	public const int MaxEntries = 50000;

	const string ManifestName = "manifest.json";
	const string ChecksumsName = "CHECKSUMS";

	/// <summary>Unpacks the package under <paramref name="directory"/> (which must not exist).</summary>
	/// <param name="target">the Windows the package is unpacked for</param>
	/// <param name="cancellationToken">cancellation support</param>
	public static UnpackedPackage Unpack(string packagePath, string directory, WindowsTarget target, CancellationToken cancellationToken = default)
	{
		using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read,
			bufferSize: 65536, FileOptions.SequentialScan);
		return Unpack(stream, directory, target, cancellationToken);
	}

	/// <inheritdoc cref="Unpack(string, string, WindowsTarget, CancellationToken)"/>
	public static UnpackedPackage Unpack(Stream package, string directory, WindowsTarget target, CancellationToken cancellationToken = default)
	{
		// A stream that cannot seek has no length to ask, so its size is held only by the
		// per-entry and total limits further on.
		if (package.CanSeek && package.Length > MaxPackageBytes)
			throw new EvriliaException(EvriliaError.PackageTooLarge, $"{package.Length} bytes");
		// The directory must be new so that CreateNew below never lands on a file that was already
		// there, and everything found in it afterwards came from this package.
		if (Directory.Exists(directory) || File.Exists(directory))
			throw new IOException($"{directory} already exists");
		Directory.CreateDirectory(directory);

		ZipArchive archive;
		try
		{
			// leaveOpen keeps the caller's stream alive; the path overload disposes it with its
			// own using.
			archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true, Encoding.UTF8);
		}
		catch (InvalidDataException ex)
		{
			throw new EvriliaException(EvriliaError.PackageUnreadable, ex.Message, ex);
		}

		using (archive)
		{
			// All refusals by name, type and declared size happen here, before the first byte is
			// written.
			var entries = CheckEntries(archive);
			if (!entries.ContainsKey(ManifestName))
				throw new EvriliaException(EvriliaError.PackageNoManifest, ManifestName);
			if (!entries.ContainsKey(ChecksumsName))
				throw new EvriliaException(EvriliaError.PackageChecksums, "CHECKSUMS is missing");

			var written = new Dictionary<string, string>(StringComparer.Ordinal);
			long unpacked = 0;
			var buffer = new byte[64 * 1024];

			// The unfiltered entry list is walked again, so duplicate directories are created
			// twice, which CreateDirectory allows.
			foreach (var item in archive.Entries)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var (name, isDirectory) = Split(item.FullName);
				var destination = PackagePath.Resolve(directory, name);
				if (isDirectory)
				{
					Directory.CreateDirectory(destination);
					continue;
				}
				// Also covers a file whose parent directory has no entry of its own in the
				// archive.
				Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
				using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				try
				{
					using var source = item.Open();
					// CreateNew throws if the name is already on disk, a second guard against two
					// entries reaching one file.
					using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 65536);
					long fromEntry = 0;
					int read;
					while ((read = source.Read(buffer)) > 0)
					{
						fromEntry += read;
						unpacked += read;
						// The header says how big the file is; the stream says how big it
						// actually is, and the second one is the only one that is true.
						if (fromEntry > item.Length || unpacked > MaxUnpackedBytes)
							throw new EvriliaException(EvriliaError.PackageTooLarge, name);
						hash.AppendData(buffer, 0, read);
						output.Write(buffer, 0, read);
					}
					// A stream that ends early would otherwise leave a short file whose hash
					// simply mismatches; this names the cause.
					if (fromEntry != item.Length)
						throw new EvriliaException(EvriliaError.PackageUnreadable, $"{name} is cut short");
				}
				catch (InvalidDataException ex)
				{
					throw new EvriliaException(EvriliaError.PackageUnreadable, $"{name}: {ex.Message}", ex);
				}
				// Lower-case hex, matching the lower-cased values CheckChecksums keeps.
				written[name] = Convert.ToHexStringLower(hash.GetHashAndReset());
			}

			// Read back from disk after the loop, but the hashes it is checked against were taken
			// from the bytes as they were written.
			CheckChecksums(File.ReadAllBytes(PackagePath.Resolve(directory, ChecksumsName)), written);

			var manifest = PackageManifest.Parse(File.ReadAllBytes(PackagePath.Resolve(directory, ManifestName)));
			if (manifest.Kind != "app")
				throw new EvriliaException(EvriliaError.PackageService, manifest.Id);
			// The manifest's triple has to be one this machine runs; the machine value it maps to
			// is then checked against the entry's own header.
			if (target.Machine(manifest.Target) is not { } machine)
				throw new EvriliaException(EvriliaError.PackageWrongPlatform, manifest.Target);
			if (!written.ContainsKey(manifest.Entry))
				throw new EvriliaException(EvriliaError.PackageNoEntry, manifest.Entry);
			// 4096 bytes hold the DOS and PE headers of an ordinary executable; a shorter file
			// yields a shorter span, not an error.
			var head = new byte[4096];
			int headLength;
			using (var entry = File.OpenRead(PackagePath.Resolve(directory, manifest.Entry)))
				headLength = entry.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
			var entryMachine = PortableExecutable.Machine(head.AsSpan(0, headLength));
			if (entryMachine != machine)
				throw new EvriliaException(EvriliaError.PackageEntryNotExecutable,
					entryMachine is { } other
						? $"{manifest.Entry} is for machine 0x{other:x4}, not 0x{machine:x4}"
						: $"{manifest.Entry} is not a Windows executable");
			// A missing icon is dropped rather than refused: the app still runs without one.
			if (manifest.Icon != null && !written.ContainsKey(manifest.Icon))
				manifest = manifest with {Icon = null};
			return new UnpackedPackage(manifest, directory, unpacked);
		}
	}

	/// <summary>
	/// Zip marks a directory by a trailing slash; "a/b/" becomes ("a/b", true).
	/// </summary>
	static (string Name, bool IsDirectory) Split(string name) =>
		name.EndsWith('/') ? (name[..^1], true) : (name, false);

	/// <summary>
	/// Everything about the archive that is knowable before anything is written, because
	/// what is unknowable afterwards is whether half of it has been.
	/// </summary>
	static Dictionary<string, ZipArchiveEntry> CheckEntries(ZipArchive archive)
	{
		if (archive.Entries.Count > MaxEntries)
			throw new EvriliaException(EvriliaError.PackageTooLarge, $"{archive.Entries.Count} entries");

		var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
		var names = new Dictionary<string, bool>(StringComparer.Ordinal); // key -> is directory
		long total = 0;

		foreach (var item in archive.Entries)
		{
			var (name, isDirectory) = Split(item.FullName);
			if (!PackagePath.IsValid(name))
				throw new EvriliaException(EvriliaError.PackageBadPath, item.FullName);
			if (item.IsEncrypted)
				throw new EvriliaException(EvriliaError.PackageEncrypted, name);
			// The upper 16 bits of the external attributes are a Unix mode; 0xF000 masks its file
			// type, 0xA000 being a symbolic link.
			var kind = (item.ExternalAttributes >> 16) & 0xF000;
			if (kind == 0xA000)
				throw new EvriliaException(EvriliaError.PackageLink, name);
			// Zero means no Unix type was recorded; otherwise a directory must be 0x4000 and a
			// file 0x8000.
			if (kind != 0 && kind != (isDirectory ? 0x4000 : 0x8000))
				throw new EvriliaException(EvriliaError.PackageBadPath, name + " is not a regular file");
			if (isDirectory && item.Length != 0)
				throw new EvriliaException(EvriliaError.PackageBadPath, item.FullName);

			// Collisions go by this key rather than the raw name, so two names that would land on
			// one file on disk are caught.
			var key = PackagePath.CollisionKey(name);
			if (names.TryGetValue(key, out var wasDirectory))
			{
				// A directory twice is what writing it twice would have been anyway.
				if (!isDirectory || !wasDirectory)
					throw new EvriliaException(EvriliaError.PackageDuplicatePath, name);
			}
			else
			{
				names[key] = isDirectory;
				if (!isDirectory)
				{
					// Sums declared sizes, a first bound; the unpacking loop enforces the real
					// sizes.
					total += item.Length;
					if (total > MaxUnpackedBytes)
						throw new EvriliaException(EvriliaError.PackageTooLarge, $"{total} bytes unpacked");
					files[name] = item;
				}
			}
		}

		// A file and a directory of the same name: the directory has to be created and the
		// file has to go there, and one of them wins.
		foreach (var name in files.Keys)
		{
			// Each parent of a file, e.g. "a" and "a/b" for "a/b/c", must not also be a file.
			var at = name.IndexOf('/', StringComparison.Ordinal);
			while (at > 0)
			{
				if (names.TryGetValue(PackagePath.CollisionKey(name[..at]), out var isDirectory) && !isDirectory)
					throw new EvriliaException(EvriliaError.PackageDuplicatePath, name);
				at = name.IndexOf('/', at + 1);
			}
		}
		return files;
	}

	/// <summary>Reading the CHECKSUMS and checking it, once.</summary>
	internal static void CheckChecksums(byte[] checksums, Dictionary<string, string> hashes)
	{
		string text;
		try
		{
			// Strict decoding: a bad byte throws instead of becoming a replacement character that
			// could match no path.
			text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(checksums);
		}
		catch (DecoderFallbackException)
		{
			throw new EvriliaException(EvriliaError.PackageChecksums, "not UTF-8");
		}
		var listed = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var line in text.Split('\n'))
		{
			var trimmed = line.TrimEnd('\r');
			if (trimmed.Length == 0) continue;
			// The sha256sum layout: 64 hex digits, a space, then a space or '*', then the path
			// from index 66.
			if (trimmed.Length < 67 || trimmed[64] != ' ' || (trimmed[65] != ' ' && trimmed[65] != '*')
				|| !trimmed[..64].All(Uri.IsHexDigit))
				throw new EvriliaException(EvriliaError.PackageChecksums, "malformed line: " + trimmed);
			var path = trimmed[66..];
			// Stored lower-case so a listing in upper-case hex still compares equal to the
			// computed hash.
			if (!listed.TryAdd(path, trimmed[..64].ToLowerInvariant()))
				throw new EvriliaException(EvriliaError.PackageChecksums, path + " is listed twice");
		}
		foreach (var (path, hash) in hashes)
		{
			// The file of checksums does not list itself.
			if (path == ChecksumsName) continue;
			// Removing as each is matched leaves exactly the listed paths that were never written.
			if (!listed.Remove(path, out var expected))
				throw new EvriliaException(EvriliaError.PackageChecksums, path + " is not listed");
			if (expected != hash)
				throw new EvriliaException(EvriliaError.PackageChecksums, path + " does not match");
		}
		if (listed.Count > 0)
			throw new EvriliaException(EvriliaError.PackageChecksums, listed.Keys.First() + " is listed but missing");
	}
}
