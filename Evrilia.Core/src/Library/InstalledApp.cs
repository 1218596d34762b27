using Evrilia.Core.Packages;

namespace Evrilia.Core.Library;

/// <summary>
/// Where an app was installed from.
/// </summary>
public sealed record AppOrigin(string Repo, long RepositoryId, string Tag);

/// <summary>
/// An app that is installed: its files, and where they are.
/// </summary>
public sealed record InstalledApp(PackageManifest Manifest, string Directory, AppOrigin Origin)
{
	public string Id => Manifest.Id;
	/// <summary>
	/// Resolved through PackagePath as at unpacking, so the path launched is the one that was
	/// checked.
	/// </summary>
	public string EntryPath => PackagePath.Resolve(Directory, Manifest.Entry);
	public string? IconPath => Manifest.Icon is null ? null : PackagePath.Resolve(Directory, Manifest.Icon);
}
