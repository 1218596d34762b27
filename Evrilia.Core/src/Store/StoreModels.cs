namespace Evrilia.Core.Store;

/// <summary>
/// A store repository's item that is installed here.
/// </summary>
public sealed record StoreInstall
{
    /// <summary>Which repository the item is installed from: "owner/repo".</summary>
    public string Repo { get; init; } = "";

    /// <summary>That repository's GitHub id, when known.</summary>
    public long RepositoryId { get; init; }

    /// <summary>The item id within the repository (page name, module id, or theme name).</summary>
    public string Id { get; init; } = "";

    /// <summary>The item's display name as published.</summary>
    public string Name { get; init; } = "";

    /// <summary>"page", "app" or "theme". Missing means "app".</summary>
    public string Kind { get; init; } = "app";

    /// <summary>The version of the release the file was taken from (tag with its leading "v" stripped).</summary>
    public string Version { get; init; } = "";

    /// <summary>The release tag it came from, as-is (with its leading "v"). Empty for installs from before this was kept.</summary>
    public string Tag { get; init; } = "";

    /// <summary>The package that was verified and installed: where the file came from and its recorded digest.</summary>
    public StorePackage Package { get; init; }
}

/// <summary>An installed item, for the checker's "is it installed, and at what version".</summary>
public sealed record StoreInstalled(string Repo, long RepositoryId, string Id, string Version);

/// <summary>One installed item's update status, from checking its repository's release now.</summary>
public sealed record StoreUpdate
{
    /// <summary>Which repository the item is installed from: "owner/repo".</summary>
    public string Repo { get; init; } = "";

    /// <summary>That repository's GitHub id, when it can be resolved.</summary>
    public long? RepositoryId { get; init; }

    /// <summary>The installed item id.</summary>
    public string Id { get; init; } = "";

    /// <summary>The version installed now.</summary>
    public string Installed { get; init; }

    /// <summary>The outcome of the check; "update" when something newer is published.</summary>
    public string Status { get; init; } = "";

    /// <summary>The version in the repository's latest release, when known.</summary>
    public string? Version { get; init; }

    /// <summary>The latest release's tag, with its leading "v" as GitHub spells it.</summary>
    public string? Tag { get; init; }

    /// <summary>The package the release publishes for the item and where its file lives.</summary>
    public StorePackage? Package { get; init; }

    /// <summary>Whether the repository publishes something newer with a user-fetchable archive.</summary>
    public bool HasUpdate => Status == "update" && Package?.Url is not null;
}
