namespace Evrilia.Core.Profiles;

/// <summary>
/// Settings for the whole device. Nothing here is per-person, so nothing here is in a profile either.
/// </summary>
internal sealed record DeviceSettings
{
    public string? CurrentProfile { get; init; }
}

/// <summary>The settings that every app shares within one profile.</summary>
public sealed record ProfileSettings
{
    /// <summary>A supported-language tag, or "system" to follow the operating system.</summary>
    public string Language { get; init; } = "system";

    public ThemeChoice Theme { get; init; } = ThemeChoice.System;

    public IReadOnlyList<string> Favorites { get; init; } = [];
    public IReadOnlyList<string> Recent { get; init; } = [];
}

/// <summary>
/// The list of profiles, which one is current, and everything a profile owns.
/// Nothing here ever writes into another profile's folder.
/// </summary>
public sealed class ProfileStore(DataLayout layout)
{
    public event EventHandler? Changed;

    public const int MaxNameLength = 40;

    private DataLayout layout = layout;

    private readonly System.Threading.Lock gate = new();

    public IReadOnlyList<Profile> List()
    {
        using System.Threading.Lock.Scope _ = gate.EnterScope();
        return ListUnlocked();
    }

    /// <summary>The profile that is in use, creating a first one so there is always somebody to be.</summary>
    /// <param name="defaultName">The name for that first profile.</param>
    public Profile Current(string defaultName = "Default")
    {
        using System.Threading.Lock.Scope _ = gate.EnterScope();
        IReadOnlyList<Profile> all = ListUnlocked();
        string? chosen = JsonFile.Read<DeviceSettings>(layout.DeviceSettings)?.CurrentProfile;

        // Falls back first to the oldest listed profile, and only creates one when the list is
        // empty, so a stale or missing choice always resolves to a real profile.
        Profile current = all.FirstOrDefault(p => p.Id == chosen) ?? all.FirstOrDefault() ?? CreateUnlocked(defaultName, all);
        // Writes back only when the resolved id differs from the stored one, so a fallback or a
        // newly created first profile becomes the stored choice without a write on every call.
        if (current.Id != chosen)
        {
            JsonFile.Write(layout.DeviceSettings, new DeviceSettings { CurrentProfile = current.Id });
        }

        return current;
    }

    public Profile Create(string name)
    {
        Profile created;
        using (System.Threading.Lock.Scope _ = gate.EnterScope())
        {
            created = CreateUnlocked(name, ListUnlocked());
        }

        // Raised after the lock is released, so handlers may call back into the store without
        // blocking on the gate.
        Changed?.Invoke(this, EventArgs.Empty);
        return created;
    }

    public void Rename(string id, string name)
    {
        using (System.Threading.Lock.Scope _ = gate.EnterScope())
        {
            IReadOnlyList<Profile> all = ListUnlocked();
            Profile profile = all.FirstOrDefault(p => p.Id == id)
                ?? throw new EvriliaException(EvriliaError.ProfileNotFound, id);

            name = CheckName(name, all.Where(p => p.Id != id));
            JsonFile.Write(ProfileFile(id), profile with { Name = name });
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Switch(string id)
    {
        using (System.Threading.Lock.Scope _ = gate.EnterScope())
        {
            if (ListUnlocked().All(p => p.Id != id))
            {
                throw new EvriliaException(EvriliaError.ProfileNotFound, id);
            }

            JsonFile.Write(layout.DeviceSettings, new DeviceSettings { CurrentProfile = id });
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Everything the profile owns goes, and nothing of any other profile's is touched.
    /// The folder is moved aside before it is removed, so a failed removal never leaves a half profile in the list.
    /// </summary>
    public void Delete(string id)
    {
        using (System.Threading.Lock.Scope _ = gate.EnterScope())
        {
            IReadOnlyList<Profile> all = ListUnlocked();
            if (all.All(p => p.Id != id))
            {
                throw new EvriliaException(EvriliaError.ProfileNotFound, id);
            }

            if (all.Count == 1)
            {
                throw new EvriliaException(EvriliaError.ProfileLast, id);
            }

            // Refuses the current profile, so the device setting never names a folder that is
            // gone; Switch to another first.
            if (JsonFile.Read<DeviceSettings>(layout.DeviceSettings)?.CurrentProfile == id)
            {
                throw new EvriliaException(EvriliaError.ProfileCurrent, id);
            }

            // The trash folder starts with a dot, so ListUnlocked skips it even if the delete
            // below fails and the moved folder stays behind.
            string rescue = Path.Combine(layout.Profiles, ".trash", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(rescue)!);
            // After this move the profile is already out of the list, so an exception from the
            // recursive delete leaves no half profile listed.
            Directory.Move(layout.Profile(id), rescue);
            Directory.Delete(rescue, recursive: true);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public ProfileSettings Settings(string id)
    {
        // Read without the gate; a missing or unreadable file gives the defaults, and the lists
        // are filtered to valid ids and deduplicated, with recent capped at 50 entries.
        ProfileSettings stored = JsonFile.Read<ProfileSettings>(layout.ProfileSettings(id)) ?? new ProfileSettings();
        return stored with
        {
            Language = ProfileLanguage.Normalize(stored.Language),
            Favorites = stored.Favorites.Where(Packages.PackageManifest.IsValidId).Distinct().ToList(),
            Recent = stored.Recent.Where(Packages.PackageManifest.IsValidId).Distinct().Take(50).ToList(),
        };
    }

    public void SaveSettings(string id, ProfileSettings settings)
    {
        using (System.Threading.Lock.Scope _ = gate.EnterScope())
        {
            if (!Directory.Exists(layout.Profile(id)))
            {
                throw new EvriliaException(EvriliaError.ProfileNotFound, id);
            }

            // Stored as given; the filtering happens on read in Settings, not here.
            JsonFile.Write(layout.ProfileSettings(id), settings);
        }
    }

    /// <summary>The folder for an app's saves within a profile, created if it is missing.</summary>
    public string SaveDirectory(string profileId, string appId)
    {
        // Not locked and not checked against the profile list, so it will create the folder for
        // any id the layout accepts.
        string path = layout.Saves(profileId, appId);
        Directory.CreateDirectory(path);
        return path;
    }

    private string ProfileFile(string id) => Path.Combine(layout.Profile(id), "profile.json");

    private List<Profile> ListUnlocked()
    {
        List<Profile> all = new();
        if (!Directory.Exists(layout.Profiles))
        {
            return all;
        }

        foreach (string directory in Directory.EnumerateDirectories(layout.Profiles))
        {
            string id = Path.GetFileName(directory);
            if (id.StartsWith('.'))
            {
                continue; // our own bookkeeping, not a person's profile
            }

            try
            {
                DataLayout.CheckProfileId(id);
            }
            catch (ArgumentException)
            {
                continue; // not one of ours
            }

            Profile? stored = JsonFile.Read<Profile>(ProfileFile(id));
            // Skips a file whose id disagrees with its folder name or whose name is blank, so a
            // copied or damaged folder never shows up as a profile.
            if (stored is not null && stored.Id == id && !string.IsNullOrWhiteSpace(stored.Name))
            {
                all.Add(stored);
            }
        }

        // Oldest first, with the id to make two written in the same moment equal rather than arbitrary.
        all.Sort((a, b) => a.CreatedAt == b.CreatedAt ? string.CompareOrdinal(a.Id, b.Id) : a.CreatedAt.CompareTo(b.CreatedAt));
        return all;
    }

    private Profile CreateUnlocked(string name, IEnumerable<Profile> others)
    {
        name = CheckName(name, others);
        // Six random bytes give a twelve-character lowercase hex id, for example "3fa9c01b7e42".
        string id = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6));

        Profile profile = new(id, name, DateTimeOffset.UtcNow);
        // The folder is created before profile.json is written, so the file always has a folder to
        // go into.
        Directory.CreateDirectory(Path.Combine(layout.Profile(id), "apps"));
        JsonFile.Write(ProfileFile(id), profile);
        return profile;
    }

    private static string CheckName(string name, IEnumerable<Profile> others)
    {
        name = name.Trim();
        // Length is counted after trimming, so "  Ana  " passes as the three characters "Ana"; an
        // all-space name trims to empty and is refused.
        if (name.Length is 0 or > MaxNameLength || name.Any(char.IsControl))
        {
            throw new EvriliaException(EvriliaError.ProfileBadName, name);
        }

        // Names are unique ignoring case in the current culture; Rename leaves the profile itself
        // out of the comparison so it can change only the case of its own name.
        if (others.Any(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new EvriliaException(EvriliaError.ProfileBadName, name);
        }

        return name;
    }
}
