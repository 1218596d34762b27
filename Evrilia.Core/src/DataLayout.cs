using Evrilia.Core.Packages;

namespace Evrilia.Core;

/// <summary>
/// Where the program keeps its data. Every path is built here, and an id becomes part of a path
/// only after it has been checked.
/// </summary>
public sealed class DataLayout(string root)
{
    /// <summary>The user's own data, e.g. <c>%LOCALAPPDATA%\Evrilia</c>.</summary>
    public static DataLayout Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrilia"));

    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>The launcher's own folder: its log, the device settings and the apps' origins.</summary>
    public string Device => Path.Combine(Root, "device");
    public string DeviceSettings => Path.Combine(Device, "settings.json");
    public string Origins => Path.Combine(Device, "origins.json");

    public string Apps => Path.Combine(Root, "apps");

    public string App(string id) => Path.Combine(Apps, CheckAppId(id));

    public string Profiles => Path.Combine(Root, "profiles");

    public string Profile(string id)
    {
        CheckProfileId(id);
        return Path.Combine(Profiles, id);
    }

    public string ProfileSettings(string id) => Path.Combine(Profile(id), "settings.json");

    /// <summary>An app's saves inside the profile's "apps" folder.</summary>
    public string Saves(string profileId, string appId) =>
        Path.Combine(Profile(profileId), "apps", CheckAppId(appId));

    public string Store => Path.Combine(Root, "store");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Images => Path.Combine(Root, "images");

    private static string CheckAppId(string id) => PackageManifest.IsValidId(id)
        ? id
        : throw new ArgumentException("Not an app id: " + id, nameof(id));

    /// <summary>Refuses anything but the twelve lowercase hex digits ProfileStore makes.</summary>
    public static void CheckProfileId(string id)
    {
        if (id is not { Length: 12 } || !id.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
            throw new ArgumentException("Not a profile id: " + id, nameof(id));
    }
}
