/*
 * Tests ProfileStore and StoreMirror over a DataLayout rooted in a fresh temporary folder per
 * test. The store hands out a first profile when asked for the current one and tracks which
 * profile is current. It trims names, cleans favorites on read, and refuses deletions and names
 * that break its rules. StoreMirror turns a typed domain into the store API address and persists
 * it.
 */
using Evrilia.Core;
using Evrilia.Core.Profiles;
using Evrilia.Core.Store;

namespace Evrilia.Tests;

public sealed class ProfileTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly DataLayout layout;
    readonly ProfileStore store;

    public ProfileTests()
    {
        layout = new DataLayout(temp["data"]);
        store = new ProfileStore(layout);
    }

    public void Dispose() => temp.Dispose();

    /// <summary>
    /// Runs action, requires an EvriliaException, and returns its error code.
    /// </summary>
    static EvriliaError Refused(Action action) => Assert.Throws<EvriliaException>(action).Error;

    [Fact]
    public void ProfilesAreCreatedRenamedSwitchedAndDeleted()
    {
        // The name argument only matters while no profile exists, so the second call returns the
        // same profile and ignores Other.
        var first = store.Current("Default");
        Assert.Equal(first, store.Current("Other"));
        // Ids are twelve lowercase hex characters.
        Assert.Matches("^[0-9a-f]{12}$", first.Id);

        // Surrounding spaces are trimmed from the name.
        var second = store.Create("  Ana  ");
        Assert.Equal("Ana", second.Name);
        store.Rename(second.Id, "Bea");
        store.Switch(second.Id);
        Assert.Equal("Bea", store.Current().Name);

        store.Delete(first.Id);
        Assert.Equal([second.Id], store.List().Select(p => p.Id));
        // Asking for a save folder for a profile and app leaves that folder existing.
        Assert.True(Directory.Exists(store.SaveDirectory(second.Id, "star-runner")));
    }

    [Fact]
    public void SettingsRoundTripAndAreCleanedOnRead()
    {
        var id = store.Current().Id;
        // On read, the duplicated favorite collapses to one entry and the path-like entry is
        // dropped.
        store.SaveSettings(id, new ProfileSettings
        {
            Language = "ja", Theme = ThemeChoice.Dark,
            Favorites = ["star-runner", "star-runner", "../bad"],
        });

        var settings = store.Settings(id);
        Assert.Equal("ja", settings.Language);
        Assert.Equal(ThemeChoice.Dark, settings.Theme);
        Assert.Equal(["star-runner"], settings.Favorites);
        // Saving settings for a well-formed id with no matching profile fails rather than creating
        // one.
        Assert.Equal(EvriliaError.ProfileNotFound, Refused(() => store.SaveSettings("0123456789ab", settings)));
    }

    [Fact]
    public void RefusesTheLastAndCurrentProfileAndBadNames()
    {
        var first = store.Current();
        // The only profile cannot be deleted, and once another exists the current profile still
        // cannot be.
        Assert.Equal(EvriliaError.ProfileLast, Refused(() => store.Delete(first.Id)));
        store.Create("Ana");
        Assert.Equal(EvriliaError.ProfileCurrent, Refused(() => store.Delete(first.Id)));
        // A blank name, ANA while Ana exists, and a 41-character name are each refused.
        Assert.Equal(EvriliaError.ProfileBadName, Refused(() => store.Create("   ")));
        Assert.Equal(EvriliaError.ProfileBadName, Refused(() => store.Create("ANA")));
        Assert.Equal(EvriliaError.ProfileBadName, Refused(() => store.Create(new string('x', 41))));
        // DataLayout itself rejects a profile id that would leave its folder.
        Assert.Throws<ArgumentException>(() => layout.Profile("../escape"));
    }

    [Fact]
    public void MirrorDomainRulesAndSavedAddress()
    {
        // A blank entry falls back to the official domain. Others are trimmed and lowercased,
        // while localhost, a leading hyphen, an all-digit last label or a scheme give null.
        Assert.Equal(StoreMirror.OfficialDomain, StoreMirror.Domain("  "));
        Assert.Equal("mirror.example.com", StoreMirror.Domain(" Mirror.Example.COM "));
        Assert.Null(StoreMirror.Domain("localhost"));
        Assert.Null(StoreMirror.Domain("-bad.example.com"));
        Assert.Null(StoreMirror.Domain("mirror.example.123"));
        Assert.Null(StoreMirror.Domain("https://mirror.example.com"));

        var mirror = new StoreMirror(layout);
        Assert.Equal(StoreClient.DefaultApi, mirror.Api);
        mirror.Save("Mirror.Example.com");
        // A saved domain becomes the https address with an api/ path.
        Assert.Equal(new Uri("https://mirror.example.com/api/"), mirror.Api);
        // Save throws instead of storing a domain that fails the rules.
        Assert.Throws<ArgumentException>(() => mirror.Save("not a domain"));
    }
}
